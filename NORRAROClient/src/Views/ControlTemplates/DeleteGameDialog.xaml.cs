using System.Windows.Controls;

namespace NORRAROClient.Views.ControlTemplates
{
    /// <summary>
    /// Asks to confirm deleting a game's local content; shown in the main window's dialog host.
    /// </summary>
    public partial class DeleteGameDialog : UserControl
    {
        public DeleteGameDialog()
        {
            InitializeComponent();
        }
    }
}
