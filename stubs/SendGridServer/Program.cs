// Stand-in for SendGrid's v3 Web API server, which can't be reached here: the suppression lists
// of DATAFILE, read once and then held in memory, served on 127.0.0.1 to requests that carry
// "Authorization: Bearer APIKEY".
//   dotnet run --project stubs/SendGridServer -- PORT APIKEY DATAFILE
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

JsonNode data = JsonNode.Parse(File.ReadAllText(args[2]));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
while (true)
{
    HttpListenerContext context = listener.GetContext();
    String method = context.Request.HttpMethod, path = context.Request.Url.AbsolutePath;
    Match match = Regex.Match(path, "^/v3/(suppression/(bounces|blocks|invalid_emails|spam_reports)|asm/suppressions/global)/([^/]+)$");
    int status = 404;
    JsonNode body = null;
    if (context.Request.Headers["Authorization"] != "Bearer " + args[1])
    {
        status = 401;
    }
    else if (method == "GET" && path == "/v3/suppression/unsubscribes")
    {
        status = 200;
        body = data["unsubscribes"];
    }
    else if (match.Success)
    {
        // The global unsubscribes are the list "unsubscribes".
        JsonArray list = data[match.Groups[2].Success ? match.Groups[2].Value : "unsubscribes"].AsArray();
        String email = Uri.UnescapeDataString(match.Groups[3].Value);
        var entries = list.Where(entry => (String)entry["email"] == email).ToList();
        if (method == "GET")
        {
            status = 200;
            body = new JsonArray(entries.Select(entry => entry.DeepClone()).ToArray());
        }
        else if (method == "DELETE" && !match.Groups[2].Success)
        {
            entries.ForEach(entry => list.Remove(entry));
            status = entries.Count > 0 ? 204 : 404;
        }
    }
    context.Response.StatusCode = status;
    if (body != null)
    {
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }
    context.Response.Close();
}
