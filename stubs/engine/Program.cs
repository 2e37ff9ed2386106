// Stand-in for the download engine (engine/lan-engine.exe), which is not in the repository: it downloads nothing
// and answers only what the shell asks of it, `serve --token TOKEN` with GET /api/ping?token=TOKEN on 127.0.0.1:37652.
using System.Net;
using System.Text;

if (args.Length < 3 || args[0] != "serve" || args[1] != "--token") return 2;
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:37652/");
listener.Start();
while (true)
{
    var ctx = listener.GetContext();
    var ok = ctx.Request.QueryString["token"] == args[2];
    var res = ctx.Response;
    res.StatusCode = ctx.Request.Url.AbsolutePath != "/api/ping" ? 404 : ok ? 200 : 401;
    var body = Encoding.UTF8.GetBytes(res.StatusCode == 404 ? "" : $"{{\"ok\":{(ok ? "true" : "false")}}}");
    res.ContentType = "application/json";
    res.OutputStream.Write(body, 0, body.Length);
    res.Close();
}
