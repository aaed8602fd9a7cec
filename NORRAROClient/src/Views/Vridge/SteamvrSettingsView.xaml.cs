/*
 * Window whose behaviour lives entirely in a VridgeSteamvrVM created from a reference back to the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NORRAROClient.Templates;
using NORRAROClient.ViewModels.ViewVM;

namespace NORRAROClient.Views.Vridge
{
    /// <summary>
    /// Interaction logic for SteamvrSettings.xaml
    /// </summary>
    public partial class SteamvrSettings : CyvoVexWindow
    {
        public SteamvrSettings()
        {
            InitializeComponent();
            // Created after InitializeComponent, so the window's XAML content already exists when
            // the view model receives it.
            DataContext = new VridgeSteamvrVM(this);
        }
    }
}
