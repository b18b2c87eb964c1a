// Stand-in for the report service that XLab.Report.Client uploads to, which cannot be had here.
// Listens on 127.0.0.1, takes the multipart/form-data upload the client sends (product, version,
// message, "log" file, "image" files, the product key in the X-Product-Key header), refuses it
// without a product key, stores what it received in its own folder and answers a new receipt id.
//
// Usage: ReportServer [--port 5080] [--dir report-uploads]
// or the variables XLAB_REPORT_SERVER_PORT, XLAB_REPORT_SERVER_DIR.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = int.Parse(Option("--port", "XLAB_REPORT_SERVER_PORT") ?? "5080");
var root = Path.GetFullPath(Option("--dir", "XLAB_REPORT_SERVER_DIR") ?? "report-uploads");
const long MaximumBodyBytes = 100L * 1024 * 1024;

Directory.CreateDirectory(root);
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"report server listening on http://127.0.0.1:{port}/, storing in {root}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    var request = context.Request;
    try
    {
        if (request.HttpMethod != "POST")
        {
            await AnswerAsync(context, 405, "POST a report");
            return;
        }
        var key = request.Headers["X-Product-Key"];
        if (string.IsNullOrWhiteSpace(key))
        {
            await AnswerAsync(context, 401, "product key missing");
            return;
        }
        var boundary = request.ContentType is { } type
            ? MediaTypeHeaderValue.Parse(type).Parameters.FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"')
            : null;
        if (string.IsNullOrEmpty(boundary))
        {
            await AnswerAsync(context, 400, "multipart/form-data expected");
            return;
        }
        if (request.ContentLength64 > MaximumBodyBytes)
        {
            await AnswerAsync(context, 413, "report too large");
            return;
        }

        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        var parts = ReadParts(buffer.ToArray(), boundary);

        var reportId = $"XR-{DateTime.UtcNow:yyyyMMdd}-{RandomNumberGenerator.GetHexString(8)}";
        var folder = Directory.CreateDirectory(Path.Combine(root, reportId)).FullName;
        var fields = parts.Where(p => p.FileName is null)
            .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => Encoding.UTF8.GetString(g.First().Data));
        await File.WriteAllTextAsync(Path.Combine(folder, "message.txt"), fields.GetValueOrDefault("message", ""));
        await File.WriteAllTextAsync(Path.Combine(folder, "report.txt"),
            $"product={fields.GetValueOrDefault("product", "")}\nversion={fields.GetValueOrDefault("version", "")}\nreceived={DateTimeOffset.UtcNow:O}\n");
        var index = 0;
        foreach (var file in parts.Where(p => p.FileName is not null))
        {
            var sub = Directory.CreateDirectory(Path.Combine(folder, file.Name == "log" ? "log" : "images")).FullName;
            await File.WriteAllBytesAsync(Path.Combine(sub, $"{++index:00}-{SafeName(file.FileName!)}"), file.Data);
        }

        Console.WriteLine($"{reportId}: {fields.GetValueOrDefault("product")} {fields.GetValueOrDefault("version")}, {index} file(s)");
        await AnswerAsync(context, 200, JsonSerializer.Serialize(new { reportId }), "application/json");
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"upload failed: {ex.Message}");
        try { await AnswerAsync(context, 400, "malformed upload"); } catch { }
    }
}

static async Task AnswerAsync(HttpListenerContext context, int status, string body, string type = "text/plain")
{
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = type + "; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

// Splits a multipart body on its boundary into (field name, file name or null, content).
static List<(string Name, string? FileName, byte[] Data)> ReadParts(byte[] body, string boundary)
{
    var parts = new List<(string, string?, byte[])>();
    var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
    // The first delimiter may open the body without the leading CRLF.
    var position = body.AsSpan().IndexOf(delimiter.AsSpan(2));
    if (position < 0)
        throw new InvalidDataException("no multipart boundary");
    position += delimiter.Length - 2;
    while (position + 2 <= body.Length && !(body[position] == '-' && body[position + 1] == '-'))
    {
        position += 2; // CRLF after the delimiter
        var end = body.AsSpan(position).IndexOf(delimiter);
        if (end < 0)
            throw new InvalidDataException("unterminated multipart part");
        var part = body.AsSpan(position, end);
        var headerEnd = part.IndexOf("\r\n\r\n"u8);
        var headers = Encoding.UTF8.GetString(part[..headerEnd]).Split("\r\n");
        var disposition = ContentDispositionHeaderValue.Parse(headers
            .First(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))["Content-Disposition:".Length..].Trim());
        parts.Add((disposition.Name?.Trim('"') ?? "", disposition.FileNameStar ?? disposition.FileName?.Trim('"'),
            part[(headerEnd + 4)..].ToArray()));
        position += end + delimiter.Length;
    }
    return parts;
}

static string SafeName(string name)
{
    var safe = string.Concat(Path.GetFileName(name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    return safe.Length == 0 || safe.StartsWith('.') ? "file" + safe : safe;
}

string? Option(string flag, string variable)
{
    var at = Array.IndexOf(args, flag);
    var value = at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable);
    return string.IsNullOrWhiteSpace(value) ? null : value;
}
