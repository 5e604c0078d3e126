// Stand-in for the Mayday relay, a host that can't be had here. It listens with HttpListener's
// WebSockets on 127.0.0.1 at <Address>/v1/desktop-link. A desktop registers a room with a proof;
// a phone that shows the same room and proof joins it; from then on the relay forwards the two
// sides' binary frames as they are, and when one side leaves it tells the other ("closed").
// It is not the real relay: no accounts, limits or persistence.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace RelayPhone;

public sealed class Relay : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, Room> rooms = new();

    /// <summary>The relay's address, as a desktop's invite names it.</summary>
    public Uri Address { get; }

    public Relay()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/mayday");
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose() => listener.Close();

    private async Task AcceptAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            _ = ServeAsync(context);
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest
                || context.Request.Url?.AbsolutePath != Address.AbsolutePath + "/v1/desktop-link")
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        var peer = new Peer((await context.AcceptWebSocketAsync(null)).WebSocket);
        Room? room = null;
        try
        {
            var hello = await peer.ReceiveAsync() is (WebSocketMessageType.Text, var data)
                ? JsonSerializer.Deserialize<Peer.Control>(data, Peer.Json) : null;
            room = hello switch
            {
                { Type: "register", Room: { Length: > 0 } name, Proof: { Length: > 0 } proof }
                    when rooms.TryAdd(name, new Room(name, proof, peer)) => rooms[name],
                { Type: "join", Room: { } name, Proof: { } proof }
                    when rooms.TryGetValue(name, out var open) && open.Proof == proof && open.Join(peer) => open,
                _ => null
            };
            if (room is null)
            {
                await peer.SendAsync(new Peer.Control("error", Error: "Комната не найдена или уже занята."));
                return;
            }
            await peer.SendAsync(new Peer.Control(hello!.Type == "register" ? "registered" : "joined"));
            while (await peer.ReceiveAsync() is (var kind, var frame))
                if (kind == WebSocketMessageType.Binary && room.Other(peer) is { } other)
                    await other.SendAsync(frame, WebSocketMessageType.Binary);
        }
        catch (Exception error) when (error is WebSocketException or JsonException or ObjectDisposedException) { }
        finally
        {
            if (room is not null && rooms.TryRemove(new(room.Name, room)) && room.Other(peer) is { } other)
                await other.CloseAsync();
            peer.Abort();
        }
    }

    private sealed class Room(string name, string proof, Peer desktop)
    {
        private Peer? phone;
        public string Name => name;
        public string Proof => proof;
        public bool Join(Peer peer) => Interlocked.CompareExchange(ref phone, peer, null) is null;
        public Peer? Other(Peer peer) => peer == desktop ? phone : desktop;
    }
}
