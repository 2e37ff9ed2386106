using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanApp;

static class Program
{
    [STAThread]
    static void Main()
    {
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Shell());
    }
}

sealed class Shell : Form
{
    const int HostPort = 37653;   // 宿主轻服务端口
    const int EnginePort = 37652; // 引擎端口

    readonly string _uiRoot;
    readonly string _engineExe;
    readonly string _theme;
    WebView2? _web;
    TcpListener? _tcp;
    Process? _engine;
    NotifyIcon? _tray;
    bool _quitting;

    public Shell()
    {
        var baseDir = AppContext.BaseDirectory;
        _uiRoot = Path.Combine(baseDir, "ui");
        _engineExe = Path.Combine(baseDir, "engine", "lan-engine.exe");
        _theme = Environment.GetCommandLineArgs()
                            .FirstOrDefault(a => a.StartsWith("--theme=", StringComparison.Ordinal)) is { } t
                            ? t[8..] : "";

        Text = "LAN";
        FormBorderStyle = FormBorderStyle.None;     // 无边框，自绘标题栏
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 790);
        MinimumSize = new Size(900, 560);
        BackColor = Color.White;
        DoubleBuffered = true;

        var logo = Path.Combine(_uiRoot, "renderer", "logo.png");
        if (File.Exists(logo))
        {
            try { using var s = File.OpenRead(logo); using var bmp = new Bitmap(s); Icon = Icon.FromHandle(bmp.GetHicon()); }
            catch { /* 图标失败不影响 */ }
        }
        BuildTray();
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        StartHostServer();
        await StartEngineAsync();
        await InitWebViewAsync();
    }

    // ────────── webview + 主窗口（1180×790，任务栏，无边框）──────────
    async Task InitWebViewAsync()
    {
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        Controls.Add(_web);

        var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lan-shell");
        Directory.CreateDirectory(userData);
        var env = await CoreWebView2Environment.CreateAsync(null, userData);
        await _web.EnsureCoreWebView2Async(env);

        var s = _web.CoreWebView2.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = true; // F12 调试
        s.IsZoomControlEnabled = false;
        s.IsSwipeNavigationEnabled = false;

        _web.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            args.Handled = true; // 统一在本 WebView 内导航，避免新开带 WebView2 的窗口
            if (args.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(args.Uri) { UseShellExecute = true });
            }
            else
            {
                OpenPageFromUri(args.Uri); // 拦截 html 子页弹窗，改为自绘子窗
            }
        };

        var themeQ = string.IsNullOrEmpty(_theme) ? "" : "&theme=" + _theme;
        var indexPath = Path.Combine(_uiRoot, "renderer", "index.html");
        _web.CoreWebView2.Navigate($"{new Uri(indexPath).AbsoluteUri}?token=lan&win=main{themeQ}");
    }

    // 子窗为独立弹窗（settings/progress/newdownload/quality/purchase 等）
    void OpenPage(string page, string? prefill)
    {
        var url = $"{new Uri(Path.Combine(_uiRoot, "renderer", Path.GetFileName(page))).AbsoluteUri}?token=lan&win={Path.GetFileNameWithoutExtension(page)}";
        Size size = page switch
        {
            "settings.html" => new Size(660, 720),
            "newdownload.html" => new Size(700, 580),
            "progress.html" => new Size(640, 470),
            "quality.html" => new Size(580, 620),
            "purchase.html" => new Size(700, 640),
            _ => new Size(620, 520),
        };
        var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Size = size,
            BackColor = Color.White,
            ShowInTaskbar = false,
        };
        var wv = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(wv); // 先入控件树，保证 WebView2 从父窗 UI 线程启动（否则 Canceled）
        wv.CoreWebView2InitializationCompleted += (_, _) =>
        {
            if (!string.IsNullOrEmpty(prefill))
            {
                wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.__PREFILL__ = JSON.parse(decodeURIComponent(\"{Uri.EscapeDataString(prefill)}\"));");
            }
            wv.CoreWebView2.Navigate(url);
        };
        form.Shown += (_, _) =>
        {
            form.Size = size;
            form.Left = Left + (Width - form.Width) / 2;
            form.Top = Top + (Height - form.Height) / 2;
        };
        form.Show(this); // 父子归属，定位见上方 Shown
        // 用默认环境初始化
        wv.EnsureCoreWebView2Async(null, null);
    }

    void OpenPageFromUri(string uri)
    {
        var page = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
        OpenPage($"{page}.html", null);
    }

    // ────────── 引擎生命周期 ──────────
    async Task StartEngineAsync()
    {
        if (File.Exists(_engineExe) && !await IsEngineUpAsync())
        {
            try
            {
                _engine = Process.Start(new ProcessStartInfo(_engineExe, "serve --token lan")
                {
                    WorkingDirectory = Path.GetDirectoryName(_engineExe)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动下载引擎失败：{ex.Message}", "LAN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // 等引擎就绪
        for (var i = 0; i < 50; i++)
        {
            if (await IsEngineUpAsync()) return;
            await Task.Delay(200);
        }
    }

    static async Task<bool> IsEngineUpAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(800) };
            var resp = await http.GetStringAsync($"http://127.0.0.1:{EnginePort}/api/ping?token=lan");
            return resp.Contains("\"ok\":true");
        }
        catch { return false; }
    }

    // ────────── 宿主轻服务端口 127.0.0.1:37653（纯 TCP 上的极简 HTTP）──────────
    void StartHostServer()
    {
        try
        {
            _tcp = new TcpListener(IPAddress.Loopback, HostPort);
            _tcp.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"启动宿主服务失败：{ex.Message}", "LAN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _ = Task.Run(AcceptLoopAsync);
    }

    async Task AcceptLoopAsync()
    {
        while (_tcp is not null)
        {
            TcpClient client;
            try { client = await _tcp.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var buf = new byte[8192];
                var sb = new StringBuilder();
                int total = 0;
                while (total < buf.Length)
                {
                    var r = await stream.ReadAsync(buf, total, buf.Length - total);
                    if (r <= 0) break;
                    total += r;
                    sb.Append(Encoding.ASCII.GetString(buf, total - r, r));
                    if (sb.ToString().Contains("\r\n\r\n")) break;
                }
                var lines = sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                var headLine = lines[0].Split(' ');
                if (headLine.Length < 2) return;
                // 只答本应用的页面（file:// 页的 Origin 为 null，fetch 为 cors）与本机程序；浏览器里别的网页的请求一律不答
                if (lines.Any(l => l.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase) && l.Substring(7).Trim() != "null"
                                || l.StartsWith("Sec-Fetch-Mode:", StringComparison.OrdinalIgnoreCase) && l.Substring(15).Trim() != "cors")) return;
                var target = headLine[1];
                var qIdx = target.IndexOf('?');
                var path = qIdx >= 0 ? target[..qIdx] : target;
                var q = qIdx >= 0 ? ParseQuery(target[(qIdx + 1)..]) : new Dictionary<string, string>();

                var body = Route(path, q);
                var bytes = Encoding.UTF8.GetBytes(body);
                var head = "HTTP/1.1 200 OK\r\n" +
                           "Content-Type: text/plain; charset=utf-8\r\n" +
                           $"Content-Length: {bytes.Length}\r\n" +
                           "Access-Control-Allow-Origin: null\r\nConnection: close\r\n\r\n";
                var hb = Encoding.ASCII.GetBytes(head);
                await stream.WriteAsync(hb, 0, hb.Length);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                await stream.FlushAsync();
            }
        }
        catch { /* 单请求失败忽略 */ }
    }

    static Dictionary<string, string> ParseQuery(string q)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var i = kv.IndexOf('=');
            if (i < 0) d[Uri.UnescapeDataString(kv)] = "";
            else d[Uri.UnescapeDataString(kv[..i])] = Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' '));
        }
        return d;
    }

    string Route(string path, Dictionary<string, string> q)
    {
        string V(string k) => q.TryGetValue(k, out var v) ? v : "";
        try
        {
            return path switch
            {
                "/host/chooseDir" => InvokeUi(ChooseDirectory),
                "/host/chooseSaveAs" => InvokeUi(() => ChooseSaveAs(V("name"))),
                "/host/openPath" => OpenPath(V("path")),
                "/host/openUrl" => OpenUrl(V("url")),
                "/host/window" => OpenWindow(V("page"), V("prefill")),
                "/host/win" => WinOp(V("op")),
                "/host/clipboardRead" => InvokeUi(() => Clipboard.GetText()),
                "/host/clipboardWrite" => InvokeUi(() =>
                {
                    var t = V("text");
                    if (!string.IsNullOrEmpty(t)) Clipboard.SetText(t);
                    return "ok";
                }),
                "/host/quit" => Quit(),
                "/host/ping" => "ok",
                _ => "",
            };
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }

    // /host/* 的回应纯文本，调用方只关心成败；错误经 InvokeUi 抛出后由 Route 的 catch 统一吞掉并返回 "ERR <原因>"。
    string InvokeUi(Func<string> fn) => (string)Invoke(fn);

    string ChooseDirectory()
    {
        using var dlg = new FolderBrowserDialog { Description = "选择下载目录", ShowNewFolderButton = true };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : "";
    }

    string ChooseSaveAs(string name)
    {
        using var dlg = new SaveFileDialog { FileName = string.IsNullOrWhiteSpace(name) ? "download" : name, Filter = "所有文件|*.*" };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : "";
    }

    // 文件 → 在资源管理器中选中；目录 → 直接打开
    string OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        else if (Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        return "ok";
    }

    // 外部浏览器打开（http/https）
    string OpenUrl(string url)
    {
        if (!string.IsNullOrWhiteSpace(url) && url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        return "ok";
    }

    // 子弹窗（settings/progress/newdownload/quality/purchase 等），无边框
    string OpenWindow(string page, string prefill)
    {
        return InvokeUi(() =>
        {
            OpenPage(string.IsNullOrWhiteSpace(page) ? "settings.html" : page,
                     string.IsNullOrWhiteSpace(prefill) ? null : prefill);
            return "ok";
        });
    }

    string WinOp(string op)
    {
        return InvokeUi(() => op switch
        {
            "min" => Do(() => WindowState = FormWindowState.Minimized),
            "max" => Do(() => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized),
            "close" => Do(Close),
            "show" => Do(() => { Show(); WindowState = FormWindowState.Normal; Activate(); }),
            _ => "",
        });
    }

    static string Do(Action a) { a(); return "ok"; }

    string Quit() { _quitting = true; BeginInvoke(new Action(Close)); return "ok"; }

    // ────────── 托盘 ──────────
    void BuildTray()
    {
        Icon? ico = null;
        try { using var s = File.OpenRead(Path.Combine(_uiRoot, "renderer", "tray.png")); using var bmp = new Bitmap(s); ico = Icon.FromHandle(bmp.GetHicon()); }
        catch { ico = SystemIcons.Application; }

        _tray = new NotifyIcon { Icon = ico, Text = "LAN", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("显示主界面", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("退出", null, (_, _) => Quit());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 关闭=隐藏到托盘；退出只走托盘/Quit 全量退出
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { _tcp?.Stop(); } catch { }
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
            if (_engine is { HasExited: false }) { try { _engine.Kill(); } catch { } }
        }
        base.Dispose(disposing);
    }
}
