// Stand-in for the programs and servers outside the plug-in, one role a process:
//   app            the VR app on this computer: takes the plug-in's TCP connection on port 17352
//   headset=ID     a standalone headset: answers the discovery datagram on UDP 17352 with its
//                  id, then takes the TCP connection on 17352
//   relay          the cloud relay: takes the plug-in's WebSocket on quest-relay.example:80
//   telemetry      the telemetry server: takes the usage ping on api.telemetry.example:80
// It prints one line for each message it gets.  A new connection replaces the old one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

var role = args.Length > 0 ? args[0] : "app";
var quest_id = role.StartsWith("headset=") ? role.Substring(8) : null;
switch (role)
{
    case "relay":
        await ServeHttp("quest-relay.example", async context =>
        {
            // each WebSocket message holds one line
            var name = "relay #" + context.Request.Url.Segments.Last();
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[65536];
            var message = new MemoryStream();
            WebSocketReceiveResult received;
            while ((received = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), default)).MessageType != WebSocketMessageType.Close)
            {
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    PrintMessage(name, Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            Console.WriteLine($"{name}: connection closed");
        });
        break;
    case "telemetry":
        await ServeHttp("api.telemetry.example", async context =>
        {
            var form = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            Console.WriteLine($"telemetry: {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {form}");
            context.Response.Close();
        });
        break;
    default:
        if (quest_id != null)
            _ = AnswerDiscovery(quest_id);
        await ServeTcp(quest_id == null ? "app" : "headset #" + quest_id);
        break;
}

static void Ready(string where) => Console.WriteLine($"stand-in listening on {where} (pid {Environment.ProcessId})");

static async Task ServeTcp(string name)
{
    var listener = new TcpListener(IPAddress.Any, 17352);
    listener.Start();
    Ready("TCP 17352");
    TcpClient current = null;
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        current?.Close();
        current = client;
        _ = PrintMessages(name, client.GetStream());
    }
}

static async Task AnswerDiscovery(string quest_id)
{
    byte[] discovery = { 0x7b, 0xfc, 0xb2, 0xeb, 0x1e, 0x6e, 0xbb, 0x53 };
    byte[] response = new byte[] { 0x6a, 0x68, 0x6c, 0xcc, 0x5e, 0xbd, 0xaa, 0xd6 }.Concat(Encoding.ASCII.GetBytes(quest_id)).ToArray();
    using var udp = new UdpClient(17352);
    while (true)
    {
        var received = await udp.ReceiveAsync();
        if (received.Buffer.SequenceEqual(discovery))
            await udp.SendAsync(response, received.RemoteEndPoint);
    }
}

static async Task ServeHttp(string host, Func<HttpListenerContext, Task> handle)
{
    var listener = new HttpListener();
    listener.Prefixes.Add($"http://{host}:80/");
    listener.Start();
    Ready(host + ":80");
    while (true)
    {
        var context = await listener.GetContextAsync();
        _ = handle(context);
    }
}

static async Task PrintMessages(string name, Stream stream)
{
    try
    {
        using var reader = new StreamReader(stream);
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
            PrintMessage(name, line);
    }
    catch (IOException)
    {
        // replaced by a newer connection
    }
    Console.WriteLine($"{name}: connection closed");
}

static void PrintMessage(string name, string line) => Console.WriteLine($"{name}: {Describe(JsonNode.Parse(line))}");

// The materials with their colours and texture sizes, the textures' pixels, then per container
// its removals and its entities: a mesh's triangle count, or the container an instance points at.
static string Describe(JsonNode message)
{
    var parts = new List<string>();
    if (message["materials"] is JsonArray materials)
        parts.Add("materials " + string.Join(", ", materials.Select((m, i) => $"{i} {m["display_name"]} "
            + $"({string.Join(" ", m["color"].AsArray())})" + (m["texture_size"] is JsonArray size ? $" texture {size[0]}x{size[1]}" : ""))));
    foreach (var texture in message["textures"]?.AsArray() ?? new JsonArray())
        parts.Add($"pixels of {texture["material"]}: {texture["width"]}x{texture["height"]}, "
            + $"{Convert.FromBase64String((string)texture["rgba"]).Length} bytes");
    foreach (var container in message["containers"].AsArray())
    {
        var items = (container["removed"]?.AsArray() ?? new JsonArray()).Select(id => $"-{id}").ToList();
        items.AddRange(container["entities"].AsArray().Select(e => e["instance"] != null
            ? $"{e["id"]} -> {e["instance"]}"
            : $"{e["id"]} ({e["triangles"].AsArray().Count / 3} triangles, material {e["material"]}{(e["uvs"] != null ? ", uvs" : "")})"));
        parts.Add($"container {container["id"]}: {string.Join(", ", items)}");
    }
    if (message["removed_cdef_ids"] is JsonArray removed)
        parts.Add("removed containers " + string.Join(", ", removed));
    return string.Join("; ", parts);
}
