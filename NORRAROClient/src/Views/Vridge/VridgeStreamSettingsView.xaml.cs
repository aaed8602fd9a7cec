/*
 * Window for stream settings, driven by a caller-supplied view model.
 */
using System.Windows;
using System.Windows.Controls;
using NORRAROClient.Templates;
using NORRAROClient.ViewModels.ViewVM;

namespace NORRAROClient.Views.Vridge
{
    /// <summary>
    /// Interaction logic for VridgeStreamSettings.xaml
    /// </summary>
    public partial class VridgeStreamSettings : CyvoVexWindow
    {
        public VridgeStreamSettings(VridgeStreamSettingsVM vm)
        {
            // The view model gets its View and becomes DataContext before InitializeComponent, so
            // bindings find it while the XAML loads.
            vm.View = this;
            this.DataContext = vm;
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }
    }
}
