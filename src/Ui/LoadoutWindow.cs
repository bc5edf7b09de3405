/*
 * Hosts an HTML interface inside a WinForms window through WebView2. On Load, InitAsync creates a
 * browser environment with its data folder under the temp directory and turns off most browser
 * chrome. It then forwards each message from the page to the onMessage callback and loads the
 * HTML. If any of these steps fails, a label showing the error covers the window. Post sends JSON
 * back to the page from any thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Loadout.Ui
{
    /// <summary>Embedded Microsoft WebView2 window hosting a packaged HTML UI.</summary>
    public sealed class LoadoutWindow : Form
    {
        private readonly WebView2 _web;
        private readonly string _html;
        /// <summary>
        /// Receives the page's message text and this window; any exception it throws is swallowed.
        /// </summary>
        private readonly Action<string, LoadoutWindow> _onMessage;

        public LoadoutWindow(string title, string html, Action<string, LoadoutWindow> onMessage)
        {
            _html = html; _onMessage = onMessage;
            this.Text = title;
            this.Width = 1180; this.Height = 760; this.MinimumSize = new System.Drawing.Size(900, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(13, 14, 18);
            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = this.BackColor };
            this.Controls.Add(_web);
            // InitAsync catches all exceptions itself, so none escapes this async handler.
            this.Load += async (s, e) => await InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // Fixed folder under the user's temp directory, reused on every start.
                var userData = Path.Combine(Path.GetTempPath(), "Loadout", "WebView2");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _web.EnsureCoreWebView2Async(env);
                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = true;
                // Errors reading the message or inside the handler are swallowed, so they never
                // reach the WebView2 event.
                core.WebMessageReceived += (s, e) => { try { _onMessage?.Invoke(e.TryGetWebMessageAsString(), this); } catch { } };
                core.NavigateToString(_html);
            }
            catch (Exception ex)
            {
                var lbl = new Label { Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.Gainsboro,
                    BackColor = this.BackColor, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Font = new System.Drawing.Font("Segoe UI", 10f), Text = "Loadout could not start the embedded browser (WebView2).\r\n\r\n" + ex.Message };
                this.Controls.Add(lbl); lbl.BringToFront();
            }
        }

        /// <summary>Push a JSON message to the page (invoked from background threads safely).</summary>
        public void Post(string json)
        {
            if (this.IsDisposed) return;
            // Off the UI thread, the call is queued to run again on it; a failure to queue is
            // dropped.
            if (_web.InvokeRequired) { try { _web.BeginInvoke(new Action(() => Post(json))); } catch { } return; }
            // Messages sent before the browser is ready are dropped.
            _web.CoreWebView2?.PostWebMessageAsJson(json);
        }
    }
}
