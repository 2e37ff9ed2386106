/*
 * Runs the shell app with a fresh temporary folder as its HOME and working directory, and returns
 * from the constructor only once the engine answers a ping with token "lan"; if that never
 * happens, the process is ended and the exception rethrown. Static helpers reach the shell's host
 * port 37653 and the engine's port 37652 through one shared HttpClient, drive X windows through
 * xdotool, and retry a check with Until. Dispose asks the host to quit, kills the process tree if
 * it lingers, then ends any engine process and deletes the folder.
 */
using System.Diagnostics;
using System.Text;

namespace LanApp.Tests;

// Starts the built LanApp.exe under mono on $DISPLAY, with stubs/ on PATH, and always ends it.
sealed class Lan : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder; the trailing slash lets later paths be appended
    /// directly, as in the start command and PATH below.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    readonly Process _proc;
    readonly StringBuilder _out = new();
    public readonly string Home = Directory.CreateTempSubdirectory("lan-").FullName;

    public Lan(string args = "")
    {
        var psi = new ProcessStartInfo("mono", $"{Root}src/bin/Debug/net48/LanApp.exe {args}")
        {
            WorkingDirectory = Home,
            RedirectStandardOutput = true,
        };
        psi.Environment["HOME"] = Home;
        // Put first, so a program the app starts by name is found in stubs/ before any other
        // folder on PATH.
        psi.Environment["PATH"] = $"{Root}stubs:{psi.Environment["PATH"]}";
        _proc = Process.Start(psi)!;
        // Output lines arrive on another thread, so both the append and the Output getter lock the
        // builder.
        _proc.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _proc.BeginOutputReadLine();
        try { Until(() => Engine("lan").Result.Contains("\"ok\":true")); }
        catch { Dispose(); throw; }
    }

    public string Output { get { lock (_out) return _out.ToString(); } }
    public bool Exited(int ms) => _proc.WaitForExit(ms);

    public static Task<string> Host(string pathAndQuery) => Http.GetStringAsync("http://127.0.0.1:37653" + pathAndQuery);

    public static async Task<string> Engine(string token)
    {
        // A refused connection becomes "", so Until can poll before the engine listens and tests
        // can wait for it to stop.
        try { return await Http.GetStringAsync($"http://127.0.0.1:37652/api/ping?token={token}"); }
        catch (HttpRequestException) { return ""; }
    }

    public static void Until(Func<bool> done)
    {
        for (var i = 0; i < 100; i++)
        {
            if (Try(done)) return;
            Thread.Sleep(200);
        }
        // After 100 tries 200 ms apart (at least 20 s), one last unguarded call lets its exception
        // or false result fail the test.
        Assert.True(done());
    }

    static bool Try(Func<bool> f) { try { return f(); } catch { return false; } }

    public static string X(params string[] args)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return text;
    }

    // The first visible window whose name matches the pattern, waited for.
    public static string Window(string pattern)
    {
        var id = "";
        // xdotool prints one id per line, so an empty first line means no visible window matches
        // yet.
        Until(() => (id = X("search", "--onlyvisible", "--name", pattern).Split('\n')[0]) != "");
        return id;
    }

    public static (int X, int Y, int W, int H) Geometry(string id)
    {
        // The --shell output is KEY=value lines with integer values, such as WIDTH=1180.
        var v = X("getwindowgeometry", "--shell", id).Split('\n').Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        return (v["X"], v["Y"], v["WIDTH"], v["HEIGHT"]);
    }

    public void Dispose()
    {
        // The quit request is bounded to 5 s and its errors ignored, since the app may already be
        // closing.
        if (!_proc.HasExited) { try { Host("/host/quit").Wait(5000); } catch { } }
        if (!_proc.WaitForExit(10000)) _proc.Kill(true);
        // Matches by command line, so an engine left running cannot keep port 37652 from the next
        // test.
        Process.Start("pkill", "-f engine/lan-engine.exe").WaitForExit();
        Directory.Delete(Home, true);
    }
}
