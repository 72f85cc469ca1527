using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Melnotra.Tests
{
    /// <summary>
    /// Each test runs a real MainForm; the probe's endpoint is played by a local proxy, since
    /// WebClient goes through WebRequest.DefaultWebProxy.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private const string LoginPage = "https://lms.example/labs/login/";
        private MainForm form;
        private Endpoint endpoint;

        /// <summary>
        /// Closes the form and lets its pending loads and probes end on this test's endpoint, so
        /// none reaches the next test's.
        /// </summary>
        public void Dispose()
        {
            this.form?.Close();
            WaitFor(() => false, 500);
            this.endpoint?.Dispose();
        }

        [Fact]
        public void StartsAsKioskAndShowsOfflinePageWhenProbeFails()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();

            var form = this.NewMainForm();
            // Read before Show: without a window manager, Xvfb does not keep the window maximized.
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            form.Show();
            var browser = form.Controls.OfType<WebView2>().Single();

            Assert.True(WaitFor(() => browser.Text.Contains("Connection Lost")));
            Assert.Equal("Ralnoza Labs", form.Text);
            Assert.Equal(FormBorderStyle.FixedDialog, form.FormBorderStyle);
            Assert.Equal(DockStyle.Fill, browser.Dock);
            Assert.False(browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled);
            Assert.False(browser.CoreWebView2.Settings.AreDevToolsEnabled);
            Assert.Equal(0.9, browser.ZoomFactor);
        }

        [Fact]
        public void ClosingStopsTheConnectionTimer()
        {
            this.StartEndpoint();
            this.ShowMainForm();
            var timer = (System.Windows.Forms.Timer)typeof(MainForm)
                .GetField("connectionTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
            Assert.True(timer.Enabled);

            this.form.Close();

            Assert.False(timer.Enabled);
        }

        [Fact]
        public void OpensLoginPageWhenOnlineAndKeepsItThoughTheLoadFails()
        {
            var endpoint = this.StartEndpoint();
            var browser = this.ShowMainForm();

            Assert.True(WaitFor(() => browser.Text == LoginPage));
            // The probe, the portal's failed load (CONNECT), then the probe after that failure.
            Assert.True(WaitFor(() => endpoint.Requests.Count >= 3));
            Assert.False(WaitFor(() => browser.Text != LoginPage, 1000));
            Assert.StartsWith("CONNECT lms.example:443", endpoint.Requests.ElementAt(1));
        }

        [Fact]
        public void FilterCancelsAddressesOutsideThePortalWithAWarning()
        {
            this.StartEndpoint();
            var browser = this.ShowMainForm();
            Assert.True(WaitFor(() => browser.Text == LoginPage));

            string caption = null;
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                caption = box?.Text ?? caption;
                box?.Close();
            };
            foreach (var address in new[] { "https://other.example/labs/", "http://lms.example/labs/", "/labs/login/" })
            {
                caption = null;
                closer.Start();
                browser.CoreWebView2.Navigate(address);
                closer.Stop();
                Assert.Equal("Navigation Blocked", caption);
                Assert.Equal(LoginPage, browser.Text);
            }

            // A page's request for a new window passes the same filter, and opens no popup.
            caption = null;
            closer.Start();
            browser.CoreWebView2.RequestNewWindow("https://other.example/labs/");
            closer.Stop();
            Assert.Equal("Navigation Blocked", caption);
            Assert.Equal(LoginPage, browser.Text);
            Assert.Equal(1, Application.OpenForms.Count);

            caption = null;
            closer.Start();
            browser.CoreWebView2.Navigate("HTTPS://LMS.Example/LABS/courses/");
            closer.Stop();
            Assert.Null(caption);
            Assert.Equal("HTTPS://LMS.Example/LABS/courses/", browser.Text);
        }

        [Fact]
        public void MonitorShowsOfflinePageWhenProbeFailsAndLoginPageWhenItAnswersAgain()
        {
            var endpoint = this.StartEndpoint();
            var browser = this.ShowMainForm();
            Assert.True(WaitFor(() => browser.Text == LoginPage && endpoint.Requests.Count >= 3));

            endpoint.AnswersLeft = 0;
            Assert.True(WaitFor(() => browser.Text.Contains("Connection Lost"), 12000));

            endpoint.AnswersLeft = int.MaxValue;
            Assert.True(WaitFor(() => browser.Text == LoginPage, 12000));
        }

        [Fact]
        public void FailedLoadShowsOfflinePageWhenTheNewProbeFails()
        {
            var endpoint = this.StartEndpoint(1);
            var browser = this.ShowMainForm();

            // Before the timer's first tick at 5 s, so only the failed load can have shown it.
            Assert.True(WaitFor(() => browser.Text.Contains("Connection Lost"), 4000));
            Assert.StartsWith("CONNECT lms.example:443", endpoint.Requests.ElementAt(1));
        }

        private MainForm NewMainForm()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return this.form = new MainForm();
        }

        /// <summary>
        /// Creates and shows a MainForm, and returns its browser.
        /// </summary>
        private WebView2 ShowMainForm()
        {
            var form = this.NewMainForm();
            form.Show();
            return form.Controls.OfType<WebView2>().Single();
        }

        private Endpoint StartEndpoint(int answers = int.MaxValue)
        {
            return this.endpoint = new Endpoint { AnswersLeft = answers };
        }

        /// <summary>
        /// Pumps the message loop until the condition holds or the time is up.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 4000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// A local proxy that plays the probe's endpoint: it answers every request with 204 while it
        /// has answers left, then closes connections unanswered. A load of the https portal through it
        /// is a CONNECT, which a 204 fails.
        /// </summary>
        private sealed class Endpoint : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int AnswersLeft = int.MaxValue;
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

            public Endpoint()
            {
                this.listener.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port);
                new Thread(this.Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = this.listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    using (client)
                    {
                        try
                        {
                            var stream = client.GetStream();
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var request = reader.ReadLine();
                            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                            if (Interlocked.Decrement(ref this.AnswersLeft) >= 0)
                            {
                                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                                stream.Write(answer, 0, answer.Length);
                            }
                            // Counted once settled, so a test that waits for it can change AnswersLeft safely.
                            this.Requests.Enqueue(request);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }

            public void Dispose()
            {
                this.listener.Stop();
            }
        }
    }
}
