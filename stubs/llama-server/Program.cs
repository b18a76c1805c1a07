/*
 * Stand-in for llama.cpp's llama-server (no model can be had here). It holds no model: it serves,
 * on 127.0.0.1 and the port given by --port, only the endpoints that FortuneKit.LocalAi's
 * LlamaServerHost calls: GET /health and POST /v1/chat/completions, whose reply is the request's
 * last user message, cut to max_tokens characters. It takes the real server's arguments (-m must
 * name an existing file; the others are ignored).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LlamaServerStandIn;

public sealed class LlamaServerStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    private LlamaServerStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public static LlamaServerStub Start(int port) => new(port);

    public static int Main(string[] args)
    {
        var port = 8080;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port")
            {
                port = int.Parse(args[i + 1]);
            }
            if (args[i] is "-m" or "--model" && !File.Exists(args[i + 1]))
            {
                Console.Error.WriteLine($"error: model file not found: {args[i + 1]}");
                return 1;
            }
        }
        using var server = Start(port);
        Console.WriteLine($"llama-server stand-in listening on http://127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(() => ServeAsync(client));
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
        }
    }

    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            while (head.Count < 4 || !(head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    return;
                }
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var request = lines[0].Split(' ');
            var length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(l => int.Parse(l[15..].Trim())).FirstOrDefault();
            var body = new byte[length];
            await stream.ReadExactlyAsync(body);

            var (status, json) = (request[0], request[1]) switch
            {
                ("GET", "/health") => (200, new JsonObject { ["status"] = "ok" }),
                ("POST", "/v1/chat/completions") => (200, Complete(JsonNode.Parse(body)!)),
                _ => (404, new JsonObject { ["error"] = new JsonObject { ["code"] = 404, ["message"] = "File Not Found" } }),
            };
            var payload = Encoding.UTF8.GetBytes(json.ToJsonString());
            // Every reply closes its connection, so each connection carries one request; the real
            // llama-server keeps HTTP/1.1 connections open.
            var reply = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            await stream.WriteAsync(payload);
        }
    }

    private static JsonObject Complete(JsonNode request)
    {
        var user = request["messages"]!.AsArray().LastOrDefault(m => (string?)m!["role"] == "user");
        var text = (string?)user?["content"] ?? "";
        var max = (int?)request["max_tokens"] ?? int.MaxValue;
        var cut = text.Length > max;
        var content = cut ? text[..max] : text;
        // Here the usage counts are character counts of the last user message and reply; the real
        // server counts tokens over the whole prompt and also returns id, created and model
        // fields.
        return new JsonObject
        {
            ["object"] = "chat.completion",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = cut ? "length" : "stop",
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = text.Length, ["completion_tokens"] = content.Length },
        };
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
