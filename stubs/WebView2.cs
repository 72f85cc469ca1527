// Stand-in for the WebView2 control and its Edge runtime, a browser that does not exist off Windows.
// It has only the members that MainForm calls, and RequestNewWindow, which plays a page. The view is a
// read-only text box that shows the address it loads, or the markup it is given; an address is loaded for
// real with WebClient, and nothing renders.
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            this.ReadOnly = true;
            this.Multiline = true;
        }

        /// <summary>
        /// Null until EnsureCoreWebView2Async creates it.
        /// </summary>
        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        public Task EnsureCoreWebView2Async()
        {
            if (this.CoreWebView2 == null)
            {
                this.CoreWebView2 = new Core.CoreWebView2(this);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// Loads the address off the UI thread; NavigationCompleted comes back on the UI thread.
        /// </summary>
        public async void Navigate(string uri)
        {
            if (!this.Start(uri)) return;

            this.view.Text = uri;
            bool isSuccess = await Task.Run(() =>
            {
                try
                {
                    using var client = new WebClient();
                    client.DownloadData(uri);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
            this.NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }

        public void NavigateToString(string htmlContent)
        {
            if (!this.Start("data:text/html," + Uri.EscapeDataString(htmlContent))) return;

            this.view.Text = htmlContent;
            this.NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        /// <summary>
        /// Plays a page that opens the address in a new window (a link with target=_blank, or window.open).
        /// Unless a handler takes the request, the address opens in a popup window with a browser of its
        /// own and none of this one's handlers, as the real browser does by default.
        /// </summary>
        public void RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            this.NewWindowRequested?.Invoke(this, e);
            if (e.Handled) return;

            var popup = new WinForms.WebView2 { Dock = DockStyle.Fill };
            var window = new Form { Text = uri };
            window.Controls.Add(popup);
            window.Show();
            popup.EnsureCoreWebView2Async();
            popup.CoreWebView2.Navigate(uri);
        }

        /// <summary>
        /// Raises NavigationStarting; false when a handler cancelled the navigation.
        /// </summary>
        private bool Start(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            this.NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            this.Uri = uri;
        }

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            this.Uri = uri;
        }

        public string Uri { get; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            this.IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }
}
