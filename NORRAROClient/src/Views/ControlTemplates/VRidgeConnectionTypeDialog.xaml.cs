using System.Windows.Controls;

namespace NORRAROClient.Views.ControlTemplates
{
    /// <summary>
    /// Lists the network adapters VRidge can listen on; a click selects one.
    /// </summary>
    public partial class VRidgeConnectionTypeDialog : UserControl
    {
        public VRidgeConnectionTypeDialog()
        {
            InitializeComponent();
        }
    }
}
