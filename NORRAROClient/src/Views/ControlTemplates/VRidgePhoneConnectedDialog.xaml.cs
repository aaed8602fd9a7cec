using System.Windows.Controls;

namespace NORRAROClient.Views.ControlTemplates
{
    /// <summary>
    /// Asks whether the phone that has just registered may connect.
    /// </summary>
    public partial class VRidgePhoneConnectedDialog : UserControl
    {
        public VRidgePhoneConnectedDialog()
        {
            InitializeComponent();
        }
    }
}
