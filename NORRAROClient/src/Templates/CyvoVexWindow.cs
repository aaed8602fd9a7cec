using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORRAROClient.Templates
{
    /// <summary>
    /// Window with the application's own title bar. Its template (Themes/CyvoVexWindow.xaml) holds the
    /// parts closeButton and minimizeButton, and the title bar drags the window.
    /// </summary>
    public class CyvoVexWindow : Window
    {
        protected Button closeButton;
        protected Button minimizeButton;

        public CyvoVexWindow()
        {
            // The style is merged into the application's resources (App.xaml), so windows
            // derived from this class find it too.
            SetResourceReference(StyleProperty, typeof(CyvoVexWindow));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            closeButton = GetTemplateChild("closeButton") as Button;
            minimizeButton = GetTemplateChild("minimizeButton") as Button;
            var titleBar = GetTemplateChild("titleBar") as FrameworkElement;

            closeButton.Click += (sender, args) => Close();
            minimizeButton.Click += (sender, args) => WindowState = WindowState.Minimized;
            titleBar.MouseLeftButtonDown += (sender, args) => DragMove();
        }
    }
}
