// Stand-in for the back end's driver reclassification endpoint: answers from a labels file.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Stubs.ReclassificationServer;

public static class ReclassificationServer
{
    private sealed class Request
    {
        [JsonPropertyName("data")] public List<Item> Data { get; set; }
        [JsonPropertyName("software_version")] public string SoftwareVersion { get; set; }
        [JsonPropertyName("model_version")] public string ModelVersion { get; set; }
    }

    private sealed class Item
    {
        [JsonPropertyName("driver_id")] public string DriverId { get; set; }
        [JsonPropertyName("orig_label")] public string OrigLabel { get; set; }
        [JsonPropertyName("new_label")] public string NewLabel { get; set; }
    }

    private sealed record Response([property: JsonPropertyName("data")] List<Item> Data);

    public static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        Start(port, args[1]);
        Console.WriteLine($"listening on http://localhost:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string labelsFile)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { break; }
                try { Handle(context, labelsFile); }
                catch (Exception) { try { context.Response.StatusCode = 500; } catch (Exception) { } }
                finally { context.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Handle(HttpListenerContext context, string labelsFile)
    {
        var response = context.Response;
        if (context.Request.HttpMethod != "POST") { response.StatusCode = 405; return; }

        string auth = context.Request.Headers["Authorization"];
        if (auth == null || !auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
        {
            response.StatusCode = 401;
            return;
        }

        Request request;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            request = JsonSerializer.Deserialize<Request>(reader.ReadToEnd());
            if (request == null) throw new JsonException("empty body");
        }
        catch (JsonException) { response.StatusCode = 400; return; }

        var labels = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(labelsFile));
        var result = (request.Data ?? new List<Item>())
            .Where(i => i?.DriverId != null && labels.ContainsKey(i.DriverId))
            .Select(i => new Item { DriverId = i.DriverId, OrigLabel = i.OrigLabel, NewLabel = labels[i.DriverId] })
            .ToList();

        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Response(result));
        response.StatusCode = 200;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
