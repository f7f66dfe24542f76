// Stand-in for the licence server, which is outside this project: it REFUSES EVERY REQUEST. Nothing it answers lets
// a licence check pass; it only gives DravaZo's licence client (DravaZo.LicenseService.LicenseProxy) a server to reach.
//   LicenseServer <port>
// listens on http://127.0.0.1:<port>/ only, prints one ready line, answers every request with 403 and a JSON error,
// and stops on a "stop" line or at the end of standard input.
using System.Net;
using System.Text;

if (args.Length != 1 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
{
    Console.Error.WriteLine("usage: LicenseServer <port>");
    return 2;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
try
{
    listener.Start();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"LicenseServer: cannot listen on port {port}: {ex.Message}");
    return 1;
}
Console.WriteLine($"LICENSE_SERVER_READY url=http://127.0.0.1:{port}/ (every request is refused)");

// One line per request, written by a thread of its own: standard output that nobody reads blocks only that thread.
var lines = new System.Collections.Concurrent.BlockingCollection<string>();
new Thread(() => { foreach (string line in lines.GetConsumingEnumerable()) Console.WriteLine(line); }) { IsBackground = true }.Start();

var serving = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        HttpListenerContext context;
        try { context = await listener.GetContextAsync(); }
        catch (Exception) when (!listener.IsListening) { break; }
        catch (HttpListenerException) { continue; }
        _ = Refuse(context);
    }
});

// Each answer on its own: a request the listener has answered itself (a POST with no body gets 411) or a client that
// goes away mid-answer ends only that answer.
async Task Refuse(HttpListenerContext context)
{
    try
    {
        byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"refused\",\"message\":\"This stand-in licence server refuses every request.\"}");
        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
    catch (Exception)
    {
        try { context.Response.Abort(); } catch (Exception) { }
    }
    lines.Add($"refused {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}");
}

while (Console.ReadLine() is string line && line.Trim() != "stop")
{
}
listener.Stop();
await serving;
return 0;
