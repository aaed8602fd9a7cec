using System.Windows.Controls;

namespace NORRAROClient.Views.ControlTemplates
{
    /// <summary>
    /// Asks to confirm a repair; shown in the main window's dialog host.
    /// </summary>
    public partial class RepairGameDialog : UserControl
    {
        public RepairGameDialog()
        {
            InitializeComponent();
        }
    }
}
