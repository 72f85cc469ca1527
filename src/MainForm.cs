/*
 * Runs an embedded browser that fills a maximized window, limits it to one site path and switches
 * to a built-in offline page when a connectivity probe fails. The constructor builds the window,
 * then starts browser setup without waiting for it, then starts a five-second timer. Browser
 * setup, the navigation-failure handler and the timer all read or write the shared isOnline flag,
 * and all of them decide through IsInternetAvailableAsync. Each change of page checks that the
 * browser core exists first, so timer ticks that happen before setup finishes only update
 * isOnline.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Net;

namespace Melnotra
{
    public class MainForm : Form
    {
        private WebView2 webView;
        private System.Windows.Forms.Timer connectionTimer;
        /// <summary>
        /// Prevents overlapping ticks. A probe can take up to ten seconds, which is longer than the
        /// timer interval, so a tick that finds this true returns at once.
        /// </summary>
        private bool isCheckingConnection = false;
        /// <summary>
        /// Last known connectivity, starting as true. The timer compares each probe with it and
        /// changes the page only when the value flips: true followed by false shows the offline
        /// page once, and false followed by false does nothing.
        /// </summary>
        private bool isOnline = true;

        public MainForm()
        {
            InitializeComponent();
            // InitializeBrowser is async void, so the constructor moves on before the browser core
            // is ready and the timer can start first.
            InitializeBrowser();
            InitializeConnectionMonitor();
        }

        /// <summary>
        /// Sets the window to maximized with a fixed border and no maximize button, then adds the
        /// single WebView2 control. InitializeBrowser depends on webView, so this must run first.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Ralnoza Labs";
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; 
            this.MinimizeBox = true;

            webView = new WebView2 { Dock = DockStyle.Fill };
            this.Controls.Add(webView);
        }

        private void InitializeConnectionMonitor()
        {
            connectionTimer = new System.Windows.Forms.Timer();
            connectionTimer.Interval = 5000; // Check every 5 seconds
            connectionTimer.Tick += ConnectionTimer_Tick;
            connectionTimer.Start();
        }

        private async void ConnectionTimer_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while an earlier probe is still waiting is skipped instead of
            // queued.
            if (isCheckingConnection) return;

            isCheckingConnection = true;

            try
            {
                bool hasInternet = await IsInternetAvailableAsync();

                // Only update if connection status changed
                if (hasInternet != isOnline)
                {
                    isOnline = hasInternet;

                    if (webView.CoreWebView2 != null)
                    {
                        if (isOnline)
                        {
                            // Try to reload the main page when connection is restored
                            webView.CoreWebView2.Navigate("https://lms.example/labs/login/");
                        }
                        else
                        {
                            // Show offline page when connection is lost
                            webView.CoreWebView2.NavigateToString(GetOfflineHtml());
                        }
                    }
                }
            }
            catch
            {
                // If we can't determine connection status, assume offline
                if (isOnline)
                {
                    isOnline = false;
                    if (webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.NavigateToString(GetOfflineHtml());
                    }
                }
            }
            finally
            {
                // Cleared in finally so that a thrown exception cannot leave later ticks skipped
                // for good.
                isCheckingConnection = false;
            }
        }

        /// <summary>
        /// ConfigureWebView runs only after EnsureCoreWebView2Async completes. Any failure is shown
        /// in a message box so it does not escape this async void method.
        /// </summary>
        private async void InitializeBrowser()
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                if (webView.CoreWebView2 != null)
                {
                    ConfigureWebView();
                }
                else
                {
                    MessageBox.Show("WebView2 not initialized properly.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 error: " + ex.Message);
            }
        }

        private void ConfigureWebView()
        {
            if (webView.CoreWebView2 == null) return;

            try
            {
                // Turns off the right-click menu and the developer tools, and renders pages at 90
                // percent zoom.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.ZoomFactor = 0.9;

                webView.CoreWebView2.NavigationStarting += (sender, e) => {
                    // Addresses that start with data: or about: are allowed without the host
                    // check.
                    if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                        e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                        return;

                    // Any other address must parse as absolute and its normalized text must begin
                    // with the allowed prefix, compared without regard to case. A different host,
                    // a plain http address or a path outside the allowed folder is cancelled and a
                    // warning box is shown.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) ||
                        !uri.AbsoluteUri.StartsWith("https://lms.example/labs/", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        MessageBox.Show("Navigation blocked: Only CYLELIX Labs URLs are allowed.",
                                   "Navigation Blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };

                // A page's request for a new window opens in this view instead, so the filter above
                // decides what it loads and no popup escapes the kiosk.
                webView.CoreWebView2.NewWindowRequested += (sender, e) => {
                    // Marking the request handled stops WebView2 from opening its own window.
                    e.Handled = true;
                    webView.CoreWebView2.Navigate(e.Uri);
                };

                webView.CoreWebView2.NavigationCompleted += async (sender, e) => {
                    // After a failed load, a new probe decides the outcome. Only a failed probe
                    // clears isOnline and shows the offline page. If the probe succeeds, the
                    // failed page stays and the flag is left alone.
                    if (!e.IsSuccess)
                    {
                        // If navigation failed, check if still online
                        bool hasInternet = await IsInternetAvailableAsync();
                        if (!hasInternet)
                        {
                            isOnline = false;
                            webView.CoreWebView2.NavigateToString(GetOfflineHtml());
                        }
                    }
                };

                // The first page is chosen only after all three handlers are attached, so the
                // first navigation already goes through the filter.
                LoadInitialPage();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error configuring WebView2: {ex.Message}", "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets isOnline from a real probe before the first navigation, so the timer's next
        /// comparison starts from the actual state and not from the default of true.
        /// </summary>
        private async void LoadInitialPage()
        {
            try
            {
                bool hasInternet = await IsInternetAvailableAsync();
                isOnline = hasInternet;

                if (hasInternet)
                {
                    webView.CoreWebView2.Navigate("https://lms.example/labs/login/");
                }
                else
                {
                    webView.CoreWebView2.NavigateToString(GetOfflineHtml());
                }
            }
            catch
            {
                isOnline = false;
                webView.CoreWebView2.NavigateToString(GetOfflineHtml());
            }
        }

        /// <summary>
        /// Checks connectivity by opening a response stream from a public endpoint on a worker
        /// thread and racing it against a 10-second delay. A finished request gives true. A
        /// timeout, or an error from the request or from setting it up, gives false, so callers
        /// never see an exception from here.
        /// </summary>
        private async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                // Try a reliable endpoint with timeout
                using var client = new WebClient();
                var task = Task.Run(() =>
                {
                    using var stream = client.OpenRead("http://clients3.google.com/generate_204");
                    return true;
                });

                // WhenAny finishes with whichever task ends first. If the request wins, awaiting
                // it returns true or rethrows its error into the catch below. If the delay wins,
                // the result is false.
                if (await Task.WhenAny(task, Task.Delay(10000)) == task)
                    return await task;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a self-contained page that uses only inline styles and script, so it can render
        /// with no network. Its Retry button and interval only change the status text.
        /// </summary>
        private string GetOfflineHtml()
        {
            return @"
<!DOCTYPE html>
<html>
<head>
    <title>Connection Lost - Ralnoza Labs</title>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            text-align: center;
            padding: 50px;
            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
            color: white;
            margin: 0;
            height: 100vh;
            display: flex;
            flex-direction: column;
            justify-content: center;
            align-items: center;
        }
        
        .container {
            background: rgba(255, 255, 255, 0.1);
            padding: 40px;
            border-radius: 15px;
            backdrop-filter: blur(10px);
            box-shadow: 0 8px 32px rgba(0, 0, 0, 0.3);
        }
        
        h1 {
            color: #ff6b6b;
            font-size: 2.5em;
            margin-bottom: 20px;
            text-shadow: 2px 2px 4px rgba(0, 0, 0, 0.3);
        }
        
        p {
            font-size: 1.2em;
            margin-bottom: 30px;
            opacity: 0.9;
        }
        
        .spinner {
            border: 4px solid rgba(255, 255, 255, 0.3);
            border-radius: 50%;
            border-top: 4px solid #ffffff;
            width: 40px;
            height: 40px;
            animation: spin 1s linear infinite;
            margin: 20px auto;
        }
        
        @keyframes spin {
            0% { transform: rotate(0deg); }
            100% { transform: rotate(360deg); }
        }
        
        .status {
            font-size: 1em;
            opacity: 0.8;
            margin-top: 20px;
        }
        
        .retry-btn {
            background: #4CAF50;
            color: white;
            border: none;
            padding: 12px 24px;
            font-size: 16px;
            border-radius: 25px;
            cursor: pointer;
            margin-top: 20px;
            transition: background 0.3s ease;
        }
        
        .retry-btn:hover {
            background: #45a049;
        }
    </style>
</head>
<body>
    <div class='container'>
        <h1>🌐 Connection Lost</h1>
        <p>Unable to connect to Ralnoza Labs</p>
        <div class='spinner'></div>
        <div class='status' id='status'>Checking connection...</div>
        <button class='retry-btn' onclick='checkConnection()'>Retry Now</button>
    </div>
    
    <script>
        let checkCount = 0;
        
        function updateStatus() {
            const status = document.getElementById('status');
            checkCount++;
            status.textContent = `Attempting to reconnect... (${checkCount})`;
        }
        
        function checkConnection() {
            updateStatus();
            // The C# timer will handle the actual reconnection
            // This is just for visual feedback
        }
        
        // Update status every 5 seconds to match C# timer
        setInterval(updateStatus, 5000);
        
        // Initial status update
        setTimeout(updateStatus, 1000);
    </script>
</body>
</html>";
        }

        /// <summary>
        /// Stops and disposes the timer before the base handling, so no more ticks try to change
        /// the page of a closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            connectionTimer?.Stop();
            connectionTimer?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
