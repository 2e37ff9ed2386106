// Stand-in for the WebView2 control (Microsoft.Web.WebView2), built where there is no Windows and no Edge WebView2 runtime.
// It renders no page: Navigate keeps the address and shows it as the control's Text, after it the scripts added before.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and no runtime is looked for; the real CreateAsync fails where
        /// no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2ControllerOptions { }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        readonly Control _view;
        readonly List<string> _scripts = new();

        internal CoreWebView2(Control view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();
#pragma warning disable CS0067 // raised by a page's window.open, and the stand-in shows no page
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            _view.Text = string.Join(" ", new[] { uri }.Concat(_scripts));
            _view.Invalidate();
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult(_scripts.Count.ToString());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public event EventHandler? CoreWebView2InitializationCompleted;

        protected override void OnPaint(PaintEventArgs e)
            => TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null, CoreWebView2ControllerOptions? controllerOptions = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
                // Raised within the call with empty EventArgs; the real event passes
                // CoreWebView2InitializationCompletedEventArgs, which report success or failure.
                CoreWebView2InitializationCompleted?.Invoke(this, EventArgs.Empty);
            }
            return Task.CompletedTask;
        }
    }
}
