// Stands in for the report server that TelemetryReport posts the consented report to.
// Stores each posted report as <reportId>.json in the folder given and answers 200 {"id": "<reportId>"}.
// Usage: dotnet ReportServer.dll <folder> [port]   (listens on http://127.0.0.1:<port>/, default 8787)
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: ReportServer <folder> [port]");
    return 2;
}
string folder = Path.GetFullPath(args[0]);
int port = args.Length > 1 ? int.Parse(args[1]) : 8787;
Directory.CreateDirectory(folder);
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/ , reports in {folder}");

while (true)
{
    var context = listener.GetContext();
    try
    {
        if (context.Request.HttpMethod != "POST") { Reply(context, 405, new { error = "POST only" }); continue; }
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        string? id = JsonDocument.Parse(body.ToArray()).RootElement.GetProperty("reportId").GetString();
        // The id names the file, so only a uuid is taken.
        if (!Guid.TryParse(id, out var reportId)) { Reply(context, 400, new { error = "reportId is not a uuid" }); continue; }
        File.WriteAllBytes(Path.Combine(folder, reportId.ToString("D") + ".json"), body.ToArray());
        Console.WriteLine("stored " + reportId.ToString("D") + " (" + body.Length + " bytes)");
        Reply(context, 200, new { id });
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e.Message);
        try { Reply(context, 400, new { error = e.Message }); } catch { }
    }
}

static void Reply(HttpListenerContext context, int status, object value)
{
    byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = data.Length;
    context.Response.OutputStream.Write(data);
    context.Response.Close();
}
