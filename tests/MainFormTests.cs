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
    public class MainFormTests
    {
        private const string LoginPage = "https://lms.example/labs/login/";

        [Fact]
        public void StartsAsKioskAndShowsOfflinePageWhenProbeFails()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();

            using var form = NewMainForm();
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
            using var endpoint = new Endpoint();
            var form = NewMainForm();
            form.Show();
            var timer = (System.Windows.Forms.Timer)typeof(MainForm)
                .GetField("connectionTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.True(timer.Enabled);

            form.Close();

            Assert.False(timer.Enabled);
        }

        private static MainForm NewMainForm()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return new MainForm();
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
                            this.Requests.Enqueue(reader.ReadLine());
                            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                            if (Interlocked.Decrement(ref this.AnswersLeft) >= 0)
                            {
                                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                                stream.Write(answer, 0, answer.Length);
                            }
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
