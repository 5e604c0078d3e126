using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mayday.Desktop;

/// <summary>
/// The desktop's link to the phone. A WebSocket to the relay registers the invite's room; once the
/// phone that read the link joins, every frame between the two is AES-GCM-sealed JSON (nonce,
/// ciphertext, tag), keyed by invite.Key("desktop") one way and invite.Key("phone") the other.
/// Text frames come from the relay itself. Requests carry a number, and each reply names the one
/// it answers, so calls may overlap; writes to the socket go one at a time.
/// </summary>
internal sealed class DesktopConnection : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The QR's lifetime that the window states.</summary>
    private static readonly TimeSpan ApprovalTime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AnswerTime = TimeSpan.FromSeconds(30);
    private const int ChunkSize = 64 * 1024, NonceSize = 12, TagSize = 16;
    private readonly ClientWebSocket socket;
    private readonly AesGcm seal, unseal;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    private readonly TaskCompletionSource<LinkFrame> approval = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long sequence;
    private LinkException? ended;

    public bool ChatExtras { get; private set; }
    public bool GroupPins { get; private set; }
    public bool BotSearch { get; private set; }

    private DesktopConnection(ClientWebSocket socket, DesktopInvite invite)
    {
        this.socket = socket;
        seal = new AesGcm(invite.Key("desktop"), TagSize);
        unseal = new AesGcm(invite.Key("phone"), TagSize);
    }

    /// <summary>
    /// Returns once the relay has accepted the room. direct leaves out the system proxy.
    /// </summary>
    public static async Task<DesktopConnection> OpenAsync(DesktopInvite invite, CancellationToken cancel, bool direct)
    {
        var socket = new ClientWebSocket();
        if (direct)
            socket.Options.Proxy = null;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(AnswerTime);
            await socket.ConnectAsync(invite.Socket, limit.Token).ConfigureAwait(false);
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
                new RelayFrame("register", invite.Room, invite.RelayProof), Json),
                WebSocketMessageType.Text, true, limit.Token).ConfigureAwait(false);
            var answer = await ReceiveAsync(socket, limit.Token).ConfigureAwait(false);
            var frame = answer is (WebSocketMessageType.Text, var data)
                ? JsonSerializer.Deserialize<RelayFrame>(data, Json) : null;
            if (frame?.Type != "registered")
                throw new LinkException(frame?.Error ?? "Узел Mayday отклонил подключение.");
            var connection = new DesktopConnection(socket, invite);
            _ = connection.ReadAsync();
            return connection;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Waits for the phone's answer: an approval says what the phone supports.
    /// </summary>
    public async Task WaitForApprovalAsync(CancellationToken cancel)
    {
        var frame = await approval.Task.WaitAsync(ApprovalTime, cancel).ConfigureAwait(false);
        if (frame.Type != "approve")
            throw new LinkException(frame.Error ?? "Подключение отклонено на телефоне.");
        var features = Read<Features>(frame.Body);
        ChatExtras = features.ChatExtras;
        GroupPins = features.GroupPins;
        BotSearch = features.BotSearch;
    }

    public async Task<ChatSnapshot> ChatsAsync() =>
        Read<ChatSnapshot>(await RequestAsync("chats", new { }).ConfigureAwait(false));

    public async Task<ChatSnapshot> MessagesAsync(string owner, string? before = null) =>
        Read<ChatSnapshot>(await RequestAsync("messages", new { owner, before }).ConfigureAwait(false));

    /// <summary>The phone adds one message for an id, however often it comes.</summary>
    public Task SendAsync(string owner, string text, string id, string? replyTo) =>
        RequestAsync("send", new { owner, text, id, replyTo });

    public Task ReactAsync(string owner, string messageId, string emoji, string id) =>
        RequestAsync("react", new { owner, messageId, emoji, id });

    public Task SetPinnedAsync(string owner, string messageId, bool pinned, string id) =>
        RequestAsync("pin", new { owner, messageId, pinned, id });

    /// <summary>
    /// Sends the content in chunks under the message id, then the message, which names the
    /// content by its sha256.
    /// </summary>
    public async Task SendAttachmentAsync(string owner, string caption, string name, string mime, long size,
        Stream source, string id, IProgress<int> progress, string? replyTo = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[ChunkSize];
        long offset = 0;
        int read;
        while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            var data = buffer[..read];
            hash.AppendData(data);
            await RequestAsync("chunk", new { id, offset, data }).ConfigureAwait(false);
            offset += read;
            progress.Report(Percent(offset, size));
        }
        var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        await RequestAsync("attach", new { owner, caption, name, mime, size = offset, sha256, id, replyTo })
            .ConfigureAwait(false);
    }

    /// <summary>Fetches the attachment's content by its sha256, chunk by chunk, into output.</summary>
    public async Task DownloadAsync(string owner, ChatMessage message, Stream output, IProgress<int> progress)
    {
        var file = message.Attachment ?? throw new LinkException("В сообщении нет файла.");
        long offset = 0;
        while (offset < file.Size)
        {
            var data = Read<byte[]>(await RequestAsync("download",
                new { owner, sha256 = file.Sha256, offset }).ConfigureAwait(false));
            if (data.Length == 0)
                throw new LinkException("Файл на телефоне недоступен.");
            await output.WriteAsync(data).ConfigureAwait(false);
            offset += data.Length;
            progress.Report(Percent(offset, file.Size));
        }
    }

    public async Task<BotSearchResult> SearchBotsAsync(string query) =>
        Read<BotSearchResult>(await RequestAsync("bots", new { query }).ConfigureAwait(false));

    public async Task<Chat> OpenBotAsync(string owner) =>
        Read<Chat>(await RequestAsync("openBot", new { owner }).ConfigureAwait(false));

    /// <summary>The phone forgets this desktop; every later call fails as expired.</summary>
    public async Task DisconnectAsync()
    {
        await RequestAsync("disconnect", new { }).ConfigureAwait(false);
        End(new LinkException("Телефон отключён.", expired: true));
    }

    public void Dispose()
    {
        End(new LinkException("Связь с телефоном закрыта.", expired: true));
        socket.Dispose();
    }

    private async Task<JsonElement> RequestAsync(string op, object body)
    {
        var number = Interlocked.Increment(ref sequence);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[number] = answer;
        try
        {
            // Checked after the entry is in place, so End either sees it or is seen here.
            if (ended is { } reason)
                throw reason;
            await WriteAsync(new LinkFrame("request", number, op, JsonSerializer.SerializeToElement(body, Json)))
                .ConfigureAwait(false);
            return await answer.Task.WaitAsync(AnswerTime).ConfigureAwait(false);
        }
        finally { pending.TryRemove(number, out _); }
    }

    private async Task WriteAsync(LinkFrame frame)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        await writing.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = new byte[NonceSize + plain.Length + TagSize];
            RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
            seal.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize, plain.Length),
                data.AsSpan(NonceSize + plain.Length));
            await socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException)
        {
            End(new LinkException("Связь с телефоном прервалась.", expired: true));
            throw ended!;
        }
        finally { writing.Release(); }
    }

    /// <summary>
    /// Hands replies to their requests and the phone's answer to WaitForApprovalAsync, until the
    /// relay or the phone ends the link or the socket closes.
    /// </summary>
    private async Task ReadAsync()
    {
        var reason = new LinkException("Связь с телефоном прервалась.", expired: true);
        try
        {
            while (await ReceiveAsync(socket, CancellationToken.None).ConfigureAwait(false) is (var kind, var data))
            {
                if (kind == WebSocketMessageType.Text)
                {
                    var notice = JsonSerializer.Deserialize<RelayFrame>(data, Json);
                    if (notice?.Type == "closed")
                    {
                        reason = new LinkException(notice.Error ?? "Телефон завершил связь. Отсканируйте QR-код снова.",
                            expired: true);
                        break;
                    }
                    continue;
                }
                if (data.Length < NonceSize + TagSize)
                    break;
                var plain = new byte[data.Length - NonceSize - TagSize];
                unseal.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length),
                    data.AsSpan(data.Length - TagSize), plain);
                var frame = JsonSerializer.Deserialize<LinkFrame>(plain, Json);
                if (frame?.Type is "approve" or "refuse")
                    approval.TrySetResult(frame);
                else if (frame?.Type == "reply" && pending.TryGetValue(frame.Seq, out var answer))
                {
                    if (frame.Error is { } refusal)
                        answer.TrySetException(new LinkException(refusal));
                    else
                        answer.TrySetResult(frame.Body);
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException
            or ObjectDisposedException or JsonException or CryptographicException) { }
        End(reason);
    }

    /// <summary>
    /// The first reason stays: it fails every call in flight, the wait for approval and every
    /// later call.
    /// </summary>
    private void End(LinkException reason)
    {
        if (Interlocked.CompareExchange(ref ended, reason, null) is not null)
            return;
        approval.TrySetException(reason);
        foreach (var answer in pending.Values)
            answer.TrySetException(reason);
    }

    /// <summary>One whole message, or null once the other side closed.</summary>
    private static async Task<(WebSocketMessageType Kind, byte[] Data)?> ReceiveAsync(WebSocket socket,
        CancellationToken cancel)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, cancel).ConfigureAwait(false);
            if (part.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, part.Count);
            if (part.EndOfMessage)
                return (part.MessageType, message.ToArray());
        }
    }

    private static int Percent(long done, long total) => total <= 0 ? 100 : (int)Math.Min(100, done * 100 / total);

    private static T Read<T>(JsonElement body) =>
        body.ValueKind == JsonValueKind.Undefined
            ? throw new JsonException("Телефон прислал пустой ответ.")
            : body.Deserialize<T>(Json) ?? throw new JsonException("Телефон прислал пустой ответ.");

    /// <summary>A plain frame between the desktop or the phone and the relay.</summary>
    private sealed record RelayFrame(string Type, string? Room = null, string? Proof = null, string? Error = null);

    /// <summary>
    /// A sealed frame between desktop and phone: a request (Seq, Op, Body), the reply to request Seq
    /// (Body, or Error for a refusal), or the phone's answer to pairing ("approve" with Features in
    /// Body, "refuse" with Error).
    /// </summary>
    private sealed record LinkFrame(string Type, long Seq = 0, string? Op = null, JsonElement Body = default,
        string? Error = null);

    private sealed record Features(bool ChatExtras, bool GroupPins, bool BotSearch);
}
