// STAND-IN for GitHub's REST API, which no machine here reaches. It serves one repository whose
// files are those under <folder>, on localhost only, with just what the checker calls: the
// connectivity probe, the contents API, the files' download URLs and the rate limit.
// Start: dotnet run --project stubs/GitHubApi -- <port> <folder> [<rate limit>]
using System.Net;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string folder = Path.GetFullPath(args[1]);
int limit = args.Length > 2 ? int.Parse(args[2]) : 60;
long reset = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
int used = 0;
string host = $"http://localhost:{port}/";

var listener = new HttpListener();
listener.Prefixes.Add(host);
listener.Start();
Console.WriteLine($"GitHub API stand-in on {host}, serving {folder}");

while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
    // A contents path reads /api/v3/repos/{owner}/{repo}/contents/{file path}.
    string[] parts = path.Split('/');

    if (path == "/")
    {
        Send(response, 200, "text/plain", Encoding.UTF8.GetBytes("OK"));
    }
    else if (path == "/api/v3/rate_limit")
    {
        // A rate_limit request is not counted against the limit.
        var core = new { limit, remaining = limit - used, used, reset };
        SendJson(response, 200, new { resources = new { core }, rate = core });
    }
    else if (path.StartsWith("/api/v3/repos/") && parts.Length > 7 && parts[6] == "contents")
    {
        if (used >= limit)
        {
            response.Headers["X-RateLimit-Limit"] = limit.ToString();
            response.Headers["X-RateLimit-Remaining"] = "0";
            response.Headers["X-RateLimit-Reset"] = reset.ToString();
            SendJson(response, 403, new { message = "API rate limit exceeded" });
            continue;
        }
        used++;

        string filePath = string.Join('/', parts.Skip(7));
        string local = Path.Combine(folder, filePath);
        if (!File.Exists(local))
        {
            SendJson(response, 404, new { message = "Not Found" });
            continue;
        }

        // The contents API breaks the Base64 into lines of 60 characters, each ended with "\n".
        string base64 = Convert.ToBase64String(File.ReadAllBytes(local));
        var content = new StringBuilder();
        for (int i = 0; i < base64.Length; i += 60)
            content.Append(base64, i, Math.Min(60, base64.Length - i)).Append('\n');

        SendJson(response, 200, new Dictionary<string, object>
        {
            ["type"] = "file",
            ["name"] = Path.GetFileName(filePath),
            ["path"] = filePath,
            ["encoding"] = "base64",
            ["content"] = content.ToString(),
            ["download_url"] = host + "raw/" + filePath,
        });
    }
    else if (path.StartsWith("/raw/") && File.Exists(Path.Combine(folder, path.Substring(5))))
    {
        Send(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(folder, path.Substring(5))));
    }
    else
    {
        SendJson(response, 404, new { message = "Not Found" });
    }
}

static void SendJson(HttpListenerResponse response, int status, object body) =>
    Send(response, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body));

static void Send(HttpListenerResponse response, int status, string type, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = type;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
    response.Close();
}
