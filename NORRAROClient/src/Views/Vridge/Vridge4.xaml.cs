using System.Windows.Controls;

namespace NORRAROClient.Views.Vridge
{
    /// <summary>
    /// VRidge slide shown once a phone is connected: starts games and opens the settings.
    /// </summary>
    public partial class Vridge4 : UserControl
    {
        public Vridge4()
        {
            InitializeComponent();
        }
    }
}
