using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI
{
    /// <summary>
    /// Custom bootstrapper application that shows its own WPF user interface.
    /// </summary>
    internal class InstallerUI : BootstrapperApplication
    {

        /// <summary>
        /// Set on the bootstrapper thread in Run; the window's Closed handler uses it to stop the
        /// dispatcher loop.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        public InstallerUI()
        {
            // WPF needs a resource assembly to locate XAML resources when it is hosted by the Burn
            // engine instead of an Application; it is only set if nothing set it before.
            if (Application.ResourceAssembly == null)
            {
                Application.ResourceAssembly = typeof(MainView).Assembly;
            }
        }

        /// <summary>
        /// Called by the base class (BootstrapperApplication) to run the application's core logic:
        /// - Create the view model and start detection
        /// - Show the UI and run the dispatcher until the window is closed
        /// - Exit the app
        /// </summary>
        protected override void Run()
        {

            Engine.Log(LogLevel.Verbose, "Launching UI");
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            var viewModel = new MainViewModel(this);

            // Detection starts before the window exists, so the view model must already be
            // subscribed to the Detect events.
            viewModel.Bootstrapper.Engine.Detect();

            var view = new MainView();
            view.DataContext = viewModel;
            view.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();
            
            view.Show();
            // Blocks until InvokeShutdown runs from the window's Closed handler; Quit is only
            // reached after that.
            Dispatcher.Run();

            this.Engine.Quit(0);

        }
    }
}
