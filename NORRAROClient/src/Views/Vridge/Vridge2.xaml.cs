using System.Windows.Controls;

namespace NORRAROClient.Views.Vridge
{
    /// <summary>
    /// VRidge slide shown while no phone is connected.
    /// </summary>
    public partial class Vridge2 : UserControl
    {
        public Vridge2()
        {
            InitializeComponent();
        }
    }
}
