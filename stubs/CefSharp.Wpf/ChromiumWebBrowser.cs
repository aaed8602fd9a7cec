// Stand-in for CefSharp.Wpf's ChromiumWebBrowser: runs the request handler for each address and keeps the history, renders no page;
// a loopback address is requested and its redirects followed.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IDisposable
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            "Address", typeof(string), typeof(ChromiumWebBrowser),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ChromiumWebBrowser)d).OnAddressChanged((string)e.NewValue)));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(ChromiumWebBrowser),
            new PropertyMetadata(null, (d, e) => ((ChromiumWebBrowser)d).TitleChanged?.Invoke(d, e)));

        private readonly List<string> history = new List<string>();

        private int historyIndex = -1;

        private int historyTarget = -1;

        private bool disposed;

        public ChromiumWebBrowser()
        {
            // Back and forward step through the list of addresses kept in this control and set
            // Address again; in CefSharp they call the browser's GoBack and GoForward, and the
            // browser decides whether each can run.
            BackCommand = new BrowserCommand(() => GoTo(historyIndex - 1), () => historyIndex > 0);
            ForwardCommand = new BrowserCommand(() => GoTo(historyIndex + 1), () => historyIndex < history.Count - 1);
        }

        public event DependencyPropertyChangedEventHandler TitleChanged;

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public IRequestHandler RequestHandler { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public ICommand BackCommand { get; }

        public ICommand ForwardCommand { get; }

        /// <summary>
        /// Without a page there are no scripts to hand the object to.
        /// </summary>
        public void RegisterJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true)
        {
        }

        public void Dispose()
        {
            disposed = true;
            RequestHandler = null;
            LifeSpanHandler = null;
        }

        private void OnAddressChanged(string address)
        {
            if (disposed || string.IsNullOrEmpty(address))
            {
                return;
            }
            // The handler decides first, as for every navigation; true cancels it.
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, null, null, new Request(address), false))
            {
                return;
            }
            if (historyTarget >= 0)
            {
                historyIndex = historyTarget;
            }
            else
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(address);
                historyIndex = history.Count - 1;
            }
            // The control shows the address text and uses it as the title; CefSharp renders the
            // page and takes the title from it.
            Content = address;
            Title = address;
            CommandManager.InvalidateRequerySuggested();
            var handler = RequestHandler;
            Task.Run(() => Navigation.FollowRedirects(this, handler, address));
        }

        private void GoTo(int index)
        {
            if (index < 0 || index >= history.Count)
            {
                return;
            }
            historyTarget = index;
            try
            {
                Address = history[index];
            }
            finally
            {
                historyTarget = -1;
            }
        }

        private class BrowserCommand : ICommand
        {
            private readonly Action execute;

            private readonly Func<bool> canExecute;

            public BrowserCommand(Action execute, Func<bool> canExecute)
            {
                this.execute = execute;
                this.canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public bool CanExecute(object parameter) => canExecute();

            public void Execute(object parameter) => execute();
        }
    }

    /// <summary>
    /// The browser's requests, apart from the control: only loopback addresses are fetched.
    /// </summary>
    public static class Navigation
    {
        /// <summary>
        /// Requests the address and follows its redirects, each one handed to the handler first (true stops).
        /// </summary>
        public static void FollowRedirects(IWebBrowser browserControl, IRequestHandler handler, string address)
        {
            var uri = new Uri(address);
            while (uri.IsLoopback)
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                using (var response = request.GetResponse())
                {
                    var location = response.Headers[HttpResponseHeader.Location];
                    if (location == null)
                    {
                        return;
                    }
                    uri = new Uri(uri, location);
                }
                if (handler != null && handler.OnBeforeBrowse(browserControl, null, null, new Request(uri.AbsoluteUri), true))
                {
                    return;
                }
            }
        }
    }

    internal class Request : IRequest
    {
        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
