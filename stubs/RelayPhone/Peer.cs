// Part of the relay-and-phone stand-in (see Relay.cs): one WebSocket end, whose writes go one at a
// time, read a whole message at a time.
using System.Net.WebSockets;
using System.Text.Json;

namespace RelayPhone;

internal sealed class Peer(WebSocket socket)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim writing = new(1, 1);

    /// <summary>A plain frame between the relay and a desktop or a phone.</summary>
    public sealed record Control(string Type, string? Room = null, string? Proof = null, string? Error = null);

    public Task SendAsync(Control control) =>
        SendAsync(JsonSerializer.SerializeToUtf8Bytes(control, Json), WebSocketMessageType.Text);

    public async Task SendAsync(byte[] data, WebSocketMessageType kind)
    {
        await writing.WaitAsync();
        try { await socket.SendAsync(data, kind, true, CancellationToken.None); }
        finally { writing.Release(); }
    }

    /// <summary>One whole message, or null once the other end closed.</summary>
    public async Task<(WebSocketMessageType Kind, byte[] Data)?> ReceiveAsync()
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (part.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, part.Count);
            if (part.EndOfMessage)
                return (part.MessageType, message.ToArray());
        }
    }

    /// <summary>Tells this end that the other side left, then closes it.</summary>
    public async Task CloseAsync()
    {
        try
        {
            await SendAsync(new Control("closed"));
            await writing.WaitAsync();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            finally { writing.Release(); }
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
    }

    public void Abort() => socket.Abort();
}
