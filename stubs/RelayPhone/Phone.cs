// Stand-in for the Mayday app on a phone, a host that can't be had here. It reads a desktop link,
// checks that the link names its own relay, derives room, proof, keys and the six-digit code from
// the link's secret, joins the room at the relay and approves or refuses the desktop. Approved, it
// answers the desktop's sealed requests from an in-memory store: a personal chat with messages
// for more than one page, a group that allows pins, a channel that can't be written to, a bot, and
// a bot catalogue (or none). It keeps what is sent, replied, reacted, pinned and uploaded, and
// forgets the desktop when told to disconnect. It is not the real app.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RelayPhone;

public sealed class Phone : IDisposable
{
    private const int PageSize = 20, ChunkSize = 64 * 1024, NonceSize = 12, TagSize = 16;
    private readonly Uri relay;
    private readonly bool approve;
    private readonly List<Chat> chats = [];
    private readonly Dictionary<string, List<Message>> messages = [];
    private readonly Dictionary<string, string> pins = [];
    private readonly HashSet<string> applied = [];
    private readonly Dictionary<string, MemoryStream> uploads = [];
    private readonly Dictionary<string, byte[]> files = [];
    private readonly Chat[]? bots;
    private ClientWebSocket? socket;

    /// <summary>
    /// approve: whether the user accepts the desktop; catalogue: whether the bot catalogue is
    /// configured.
    /// </summary>
    public Phone(Uri relay, bool approve = true, bool catalogue = true)
    {
        this.relay = relay;
        this.approve = approve;
        var start = DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeMilliseconds();
        Chat helper = new("bot:helper", "Помощник", "", 0, "bot", true, false, Username: "helper_bot");
        Seed(new("user:anna", "Анна Смирнова", "", 0, "personal", true, true),
            Enumerable.Range(1, 45).Select(n => new Message($"anna-{n}", $"Сообщение {n}", n % 2 == 0,
                start + n * 60_000, "read")));
        Seed(new("group:team", "Команда", "", 0, "group", true, true),
            [new("team-1", "Всем привет", false, start, "read", Author: "Олег", ShowAuthor: true),
             new("team-2", "Встреча в 15:00", false, start + 1, "read", Author: "Мария", ShowAuthor: true)]);
        Seed(new("channel:news", "Новости", "", 0, "channel", false, false),
            [new("news-1", "Вышло обновление", false, start, "read")]);
        Seed(helper, [new("helper-1", "Чем помочь?", false, start, "read")]);
        if (catalogue)
            bots = [helper, new("bot:weather", "Погода", "", 0, "bot", true, false, true, "weather_bot"),
                new("bot:translate", "Переводчик", "", 0, "bot", true, false, Username: "translate_bot")];
    }

    /// <summary>A desktop is linked to this phone now.</summary>
    public bool Linked => socket?.State == WebSocketState.Open;

    /// <summary>
    /// Reads a link as the camera would, joins its room and answers the desktop. Returns the
    /// six-digit code the phone shows.
    /// </summary>
    public async Task<string> ScanAsync(string link)
    {
        var parts = link.Split('/');
        if (!link.StartsWith("mayday://desktop/v1/") || parts.Length != 6
                || parts[5] != Hex(Digest("relay:" + relay.AbsoluteUri.TrimEnd('/')))[..16])
            throw new InvalidOperationException("The link is not for this phone's relay.");
        var secret = parts[4];
        var code = Digest("verify:" + secret);
        socket = new ClientWebSocket();
        await socket.ConnectAsync(new UriBuilder(relay)
        {
            Scheme = relay.Scheme == "https" ? "wss" : "ws",
            Path = relay.AbsolutePath.TrimEnd('/') + "/v1/desktop-link"
        }.Uri, CancellationToken.None);
        var peer = new Peer(socket);
        await peer.SendAsync(new Peer.Control("join", Hex(Digest("room:" + secret))[..32],
            Hex(Digest("relay-proof:" + secret))));
        var joined = await peer.ReceiveAsync() is (WebSocketMessageType.Text, var data)
            ? JsonSerializer.Deserialize<Peer.Control>(data, Peer.Json) : null;
        if (joined?.Type != "joined")
            throw new InvalidOperationException("The relay refused the room: " + joined?.Error);
        var seal = new AesGcm(Digest("phone:" + secret), TagSize);
        if (approve)
        {
            await SendAsync(peer, seal, new { type = "approve", body = new { chatExtras = true, groupPins = true, botSearch = true } });
            _ = ServeAsync(peer, seal, new AesGcm(Digest("desktop:" + secret), TagSize));
        }
        else
        {
            await SendAsync(peer, seal, new { type = "refuse", error = "Подключение отклонено на телефоне." });
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        return ((code[0] << 16 | code[1] << 8 | code[2]) % 1_000_000).ToString("D6");
    }

    public void Dispose() => socket?.Dispose();

    private async Task ServeAsync(Peer peer, AesGcm seal, AesGcm unseal)
    {
        try
        {
            while (await peer.ReceiveAsync() is (WebSocketMessageType.Binary, var data))
            {
                var plain = new byte[data.Length - NonceSize - TagSize];
                unseal.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length),
                    data.AsSpan(data.Length - TagSize), plain);
                var request = JsonSerializer.Deserialize<Request>(plain, Peer.Json)!;
                object? body = null;
                string? error = null;
                try { body = Answer(request.Op, request.Body); }
                catch (Exception refusal) when (refusal is Refusal or KeyNotFoundException
                    or InvalidOperationException or FormatException)
                {
                    error = refusal is Refusal ? refusal.Message : "Неполный запрос.";
                }
                await SendAsync(peer, seal, new { type = "reply", seq = request.Seq, body, error });
                if (request.Op == "disconnect")
                    break;
            }
            await socket!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException
            or JsonException or CryptographicException) { }
        finally
        {
            seal.Dispose();
            unseal.Dispose();
        }
    }

    private object? Answer(string op, JsonElement body) => op switch
    {
        "chats" => new { chats = chats.OrderByDescending(chat => chat.TimestampMs), messages = Array.Empty<Message>() },
        "messages" => Page(Text(body, "owner"), body.GetProperty("before").GetString()),
        "send" => Post(body, Text(body, "text"), null),
        "react" => Change(body, (owner, list, index) =>
        {
            var mine = list[index].MyReaction == Text(body, "emoji") ? null : Text(body, "emoji");
            list[index] = list[index] with { MyReaction = mine, ReactionSummary = mine is null ? null : mine + " 1" };
        }),
        "pin" => Change(body, (owner, list, index) =>
        {
            if (Find(owner).Kind != "group")
                throw new Refusal("В этом чате нельзя закреплять сообщения.");
            if (body.GetProperty("pinned").GetBoolean())
                pins[owner] = list[index].Id;
            else if (pins.GetValueOrDefault(owner) == list[index].Id)
                pins.Remove(owner);
        }),
        "chunk" => Chunk(body),
        "attach" => Attach(body),
        "download" => Download(Text(body, "sha256"), body.GetProperty("offset").GetInt64()),
        "bots" => SearchBots(Text(body, "query").Trim().ToLowerInvariant()),
        "openBot" => OpenBot(Text(body, "owner")),
        "disconnect" => null,
        _ => throw new Refusal("Телефон не знает такого запроса.")
    };

    private object Page(string owner, string? before)
    {
        var chat = Find(owner);
        var list = messages[owner];
        var end = before is null ? list.Count : list.FindIndex(message => message.Id == before);
        if (end < 0)
            throw new Refusal("Сообщение не найдено.");
        var start = Math.Max(0, end - PageSize);
        var pinned = pins.TryGetValue(owner, out var id) ? list.Find(message => message.Id == id) : null;
        return new
        {
            chats = Array.Empty<Chat>(),
            messages = list.GetRange(start, end - start),
            hasEarlier = start > 0,
            pinned = pinned is null ? null : new { pinned.Id, pinned.Text },
            canPin = chat.Kind == "group"
        };
    }

    /// <summary>Adds a message under the request's id, once however often the id comes.</summary>
    private object? Post(JsonElement body, string text, Attachment? file)
    {
        var id = Text(body, "id");
        if (applied.Contains(id))
            return null;
        var chat = Find(Text(body, "owner"));
        if (file is null ? !chat.CanSend : !chat.CanAttach)
            throw new Refusal(file is null ? "В этот чат нельзя писать." : "В этот чат нельзя отправлять файлы.");
        var quoted = body.GetProperty("replyTo").GetString() is { } replyTo
            ? messages[chat.Owner].Find(message => message.Id == replyTo) ?? throw new Refusal("Сообщение не найдено.")
            : null;
        var message = new Message(id, text, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "sent",
            Quote: quoted is null ? null : quoted.Text.Length > 0 ? quoted.Text : quoted.Attachment?.Name,
            QuoteAuthor: quoted is null ? null : quoted.Outgoing ? "Вы" : quoted.Author ?? chat.Name,
            Attachment: file);
        messages[chat.Owner].Add(message);
        chats[chats.IndexOf(chat)] = chat with
        {
            Preview = text.Length > 0 ? text : file?.Name ?? "",
            TimestampMs = message.TimestampMs
        };
        applied.Add(id);
        return null;
    }

    /// <summary>Changes one message, once for the request's id.</summary>
    private object? Change(JsonElement body, Action<string, List<Message>, int> change)
    {
        var id = Text(body, "id");
        var owner = Text(body, "owner");
        Find(owner);
        var list = messages[owner];
        var index = list.FindIndex(message => message.Id == Text(body, "messageId"));
        if (index < 0)
            throw new Refusal("Сообщение не найдено.");
        if (applied.Add(id))
            change(owner, list, index);
        return null;
    }

    private object? Chunk(JsonElement body)
    {
        var id = Text(body, "id");
        if (!uploads.TryGetValue(id, out var upload))
            uploads[id] = upload = new MemoryStream();
        if (body.GetProperty("offset").GetInt64() != upload.Length)
            throw new Refusal("Часть файла потерялась. Отправьте файл снова.");
        upload.Write(body.GetProperty("data").GetBytesFromBase64());
        return null;
    }

    private object? Attach(JsonElement body)
    {
        if (applied.Contains(Text(body, "id")))
            return null;
        var content = uploads.GetValueOrDefault(Text(body, "id"))?.ToArray() ?? [];
        var sha256 = Hex(SHA256.HashData(content));
        if (sha256 != Text(body, "sha256") || content.Length != body.GetProperty("size").GetInt64())
            throw new Refusal("Файл пришёл не целиком. Отправьте его снова.");
        uploads.Remove(Text(body, "id"));
        files[sha256] = content;
        return Post(body, Text(body, "caption"),
            new Attachment(Text(body, "name"), Text(body, "mime"), content.Length, sha256, true));
    }

    private byte[] Download(string sha256, long offset)
    {
        if (!files.TryGetValue(sha256, out var file))
            throw new Refusal("Файл не найден на телефоне.");
        var from = (int)Math.Min(offset, file.Length);
        return file[from..Math.Min(file.Length, from + ChunkSize)];
    }

    private object SearchBots(string query) => new
    {
        available = bots is not null,
        chats = bots?.Where(bot => query.StartsWith('@')
            ? bot.Username!.StartsWith(query[1..])
            : bot.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || bot.Username!.Contains(query)).ToArray() ?? []
    };

    private Chat OpenBot(string owner)
    {
        var bot = bots?.FirstOrDefault(bot => bot.Owner == owner) ?? throw new Refusal("Бот не найден.");
        if (chats.Find(chat => chat.Owner == owner) is { } known)
            return known;
        Seed(bot, []);
        return bot;
    }

    private void Seed(Chat chat, IEnumerable<Message> history)
    {
        messages[chat.Owner] = [.. history];
        chats.Add(messages[chat.Owner].LastOrDefault() is { } last
            ? chat with { Preview = last.Text, TimestampMs = last.TimestampMs } : chat);
    }

    private Chat Find(string owner) => chats.Find(chat => chat.Owner == owner) ?? throw new Refusal("Чат не найден.");

    private static string Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.GetString() is { } text
            ? text : throw new Refusal("Неполный запрос.");

    private static Task SendAsync(Peer peer, AesGcm seal, object frame)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(frame, Peer.Json);
        var data = new byte[NonceSize + plain.Length + TagSize];
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
        seal.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize, plain.Length),
            data.AsSpan(NonceSize + plain.Length));
        return peer.SendAsync(data, WebSocketMessageType.Binary);
    }

    private static byte[] Digest(string value) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("mayday-desktop-v1:" + value));

    private static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

    private sealed class Refusal(string message) : Exception(message);

    private sealed record Request(long Seq, string Op, JsonElement Body);

    private sealed record Chat(string Owner, string Name, string Preview, long TimestampMs, string Kind,
        bool CanSend, bool CanAttach, bool MiniApp = false, string? Username = null);

    private sealed record Message(string Id, string Text, bool Outgoing, long TimestampMs, string DeliveryStatus,
        string? Author = null, string? Quote = null, string? QuoteAuthor = null, string? ReactionSummary = null,
        string? MyReaction = null, Attachment? Attachment = null, bool ShowAuthor = false);

    private sealed record Attachment(string Name, string Mime, long Size, string Sha256, bool Ready);
}
