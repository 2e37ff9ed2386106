using static LanApp.Tests.Lan;

namespace LanApp.Tests;

// One class, so the tests run one at a time: the ports are fixed.
public class ShellTests
{
    [Fact]
    public async Task StartsThemedMainWindowAndQuits()
    {
        using var lan = new Lan("--theme=dark");
        Assert.Equal("ok", await Host("/host/ping"));
        // GetStringAsync throws on an error status, so an unknown path must answer success with an
        // empty body.
        Assert.Equal("", await Host("/host/nothing"));
        var (_, _, width, height) = Geometry(Window("^LAN$"));
        Assert.Equal((1180, 790), (width, height));
        // The --theme=dark argument reaches the page as theme=dark in its query.
        Assert.EndsWith("/ui/renderer/index.html?token=lan&win=main&theme=dark", X("getwindowname", Window("index\\.html")));
        Assert.Equal("ok", await Host("/host/quit"));
        Assert.True(lan.Exited(10000));
    }

    [Fact]
    public async Task StartsEngineAndEndsItOnQuit()
    {
        using var lan = new Lan();
        Assert.EndsWith("/ui/renderer/index.html?token=lan&win=main", X("getwindowname", Window("index\\.html")));
        Assert.Equal("{\"ok\":true}", await Engine("lan"));
        await Host("/host/quit");
        Assert.True(lan.Exited(10000));
        // Once the app has quit, the ping connection fails and Engine gives "".
        Until(() => Engine("lan").Result == "");
    }

    [Fact]
    public async Task OpensChildWindowsCentredOnMain()
    {
        using var lan = new Lan();
        var main = Geometry(Window("^LAN$"));
        Assert.Equal("ok", await Host("/host/window?page=quality.html&prefill=" + Uri.EscapeDataString("{\"url\":\"x\"}")));
        var quality = Window("quality\\.html");
        // The prefill arrives escaped again, injected as a script that decodes and parses it.
        Assert.EndsWith("/ui/renderer/quality.html?token=lan&win=quality window.__PREFILL__ = JSON.parse(decodeURIComponent(\"%7B%22url%22%3A%22x%22%7D\"));", X("getwindowname", quality));
        // Centred: (1180 - 580) / 2 = 300 across and (790 - 620) / 2 = 85 down from the main
        // window's corner.
        Assert.Equal((main.X + 300, main.Y + 85, 580, 620), Geometry(quality));

        // With no page given, the host opens settings.html.
        Assert.Equal("ok", await Host("/host/window"));
        var settings = Window("settings\\.html");
        Assert.EndsWith("/ui/renderer/settings.html?token=lan&win=settings", X("getwindowname", settings));
        (_, _, var width, var height) = Geometry(settings);
        Assert.Equal((660, 720), (width, height));

        // a page is always one of ui/renderer's
        Assert.Equal("ok", await Host("/host/window?page=/progress.html"));
        // The leading slash does not lead outside ui/renderer.
        Assert.EndsWith("/ui/renderer/progress.html?token=lan&win=progress", X("getwindowname", Window("progress\\.html")));
    }

    [Fact]
    public async Task CloseHidesMainWindowAndShowBringsItBack()
    {
        using var lan = new Lan();
        Window("^LAN$");
        Assert.Equal("ok", await Host("/host/win?op=close"));
        // Prints nothing once no visible window named LAN is left.
        Until(() => X("search", "--onlyvisible", "--name", "^LAN$") == "");
        Assert.Equal("ok", await Host("/host/win?op=show"));
        Window("^LAN$");
    }

    [Fact]
    public async Task DialogsAnswerWhatThePersonChose()
    {
        using var lan = new Lan();
        var save = Host("/host/chooseSaveAs?name=a.txt");
        // --sync waits until the dialog has focus, so the key goes to it.
        X("windowfocus", "--sync", Window("^Save As$"));
        X("key", "Return");
        Assert.EndsWith("/a.txt", await save);

        save = Host("/host/chooseSaveAs?name=a.txt");
        X("windowfocus", "--sync", Window("^Save As$"));
        X("key", "Escape");
        // Cancelling answers an empty body.
        Assert.Equal("", await save);

        var dir = Host("/host/chooseDir");
        var browse = Window("^Browse For Folder$");
        X("mousemove", "--window", browse, "100", "87", "click", "1"); // Personal, the home folder
        X("mousemove", "--window", browse, "175", "296", "click", "1"); // OK
        // The home folder is lan.Home because Lan sets HOME to it.
        Assert.Equal(lan.Home, await dir);
    }

    [Fact]
    public async Task ClipboardKeepsTextAndIgnoresEmptyWrites()
    {
        using var lan = new Lan();
        // %2B is a plus sign, a bare + a space
        Assert.Equal("ok", await Host("/host/clipboardWrite?text=" + Uri.EscapeDataString("下载 ") + "a+b%2Bc"));
        // Percent-decoding makes %2B a plus and a bare + a space.
        Assert.Equal("下载 a b+c", await Host("/host/clipboardRead"));
        Assert.Equal("ok", await Host("/host/clipboardWrite?text="));
        // The empty write left the earlier text in place.
        Assert.Equal("下载 a b+c", await Host("/host/clipboardRead"));

        // the app's pages (file://, so Origin null) are answered; another site's page in a browser is not, by fetch or by image
        using var browser = new HttpClient();
        async Task<string> From(string header, string value, string pathAndQuery)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:37653" + pathAndQuery) { Headers = { { header, value } } };
            return await (await browser.SendAsync(request)).Content.ReadAsStringAsync();
        }
        Assert.Equal("下载 a b+c", await From("Origin", "null", "/host/clipboardRead"));
        // SendAsync does not throw for an error status, so the exception means the host drops the
        // connection without answering.
        await Assert.ThrowsAsync<HttpRequestException>(() => From("Origin", "http://example.com", "/host/clipboardRead"));
        await Assert.ThrowsAsync<HttpRequestException>(() => From("Sec-Fetch-Mode", "no-cors", "/host/clipboardWrite?text=x"));
        // The refused write did not change the clipboard.
        Assert.Equal("下载 a b+c", await Host("/host/clipboardRead"));
    }

    [Fact]
    public async Task OpenPathSelectsFileInExplorer()
    {
        using var lan = new Lan();
        var file = Path.Combine(lan.Home, "a b.txt");
        File.WriteAllText(file, "x");
        Assert.Equal("ok", await Host("/host/openPath?path=" + Uri.EscapeDataString(file)));
        // The line comes from the app's standard output, captured by Lan, with the space in the
        // path intact.
        Until(() => lan.Output.Contains($"explorer.exe: select {file}\n"));
        // An empty path answers an empty body.
        Assert.Equal("", await Host("/host/openPath?path="));
    }
}
