// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose Edge engine runs only on Windows.
// It has no browser engine: Navigate fetches the address with an HTTP GET and shows the returned text.
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    }

    public class CoreWebView2 {
        static readonly HttpClient Http = new HttpClient();
        readonly TextBox _view;

        public CoreWebView2(TextBox view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // Raised by a page's window.open in the real engine; this stand-in runs no page scripts.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        // This stand-in runs no page scripts: it only hands out an id for each one.
        int _scripts;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            return Task.FromResult((++_scripts).ToString());
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) { }

        public async void Navigate(string uri) {
            try {
                _view.Text = await Http.GetStringAsync(uri);
            } catch (Exception ex) {
                _view.Text = ex.Message;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment) {
            var view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, BackColor = DefaultBackgroundColor, ForeColor = Color.White };
            Controls.Add(view);
            CoreWebView2 = new CoreWebView2(view);
            return Task.CompletedTask;
        }
    }
}
