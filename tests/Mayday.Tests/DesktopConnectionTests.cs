/*
 * Exercises DesktopConnection against a Relay and Phone from RelayPhone: pairing, chat lists,
 * paging, sending, replies, reactions, pins, attachments, bot search, and losing the link. Each
 * test pairs through PairAsync, which records every Phone and connection in opened. Dispose closes
 * those and then the relay, and xUnit builds a new instance for each test, so no link outlives its
 * test.
 */
using System.Resources;
using System.Security.Cryptography;
using Mayday.Desktop;
using RelayPhone;

namespace Mayday.Tests;

/// <summary>
/// The desktop's jobs through DesktopConnection as MainWindow joins it, against the relay-and-phone
/// stand-in: an invite for the relay, OpenAsync, the phone reading invite.Link, WaitForApprovalAsync.
/// </summary>
public sealed class DesktopConnectionTests : IDisposable
{
    private readonly Relay relay = new();
    /// <summary>
    /// PairAsync adds the Phone before the connection, so opened[0] is always the Phone; the last
    /// two tests index it that way.
    /// </summary>
    private readonly List<IDisposable> opened = [];

    public void Dispose()
    {
        // Phones and connections are closed before the relay they connect through.
        opened.ForEach(item => item.Dispose());
        relay.Dispose();
    }

    private async Task<(DesktopConnection Connection, DesktopInvite Invite, string Code)> PairAsync(
        bool approve = true, bool catalogue = true)
    {
        var phone = new Phone(relay.Address, approve, catalogue);
        opened.Add(phone);
        var invite = DesktopInvite.Create(relay.Address.AbsoluteUri, test: true);
        var connection = await DesktopConnection.OpenAsync(invite, CancellationToken.None, false);
        opened.Add(connection);
        // The approval wait starts here but is not awaited, so it is already pending when the
        // phone scans. Awaiting it here would block before ScanAsync is ever reached.
        var approval = connection.WaitForApprovalAsync(CancellationToken.None);
        var code = await phone.ScanAsync(invite.Link);
        // With approve: false, RefusedPairingIsALinkFailure expects a LinkException carrying the
        // phone's refusal text out of this pairing.
        await approval;
        return (connection, invite, code);
    }

    private async Task<DesktopConnection> ConnectAsync() => (await PairAsync()).Connection;

    [Fact]
    public async Task PairsWithTheSameCodeOnBothSides()
    {
        var (connection, invite, code) = await PairAsync();
        Assert.Equal(invite.Verification, code);
        // 0x89 followed by "PNG" opens the standard PNG signature, which shows the QR code is
        // rendered as a PNG image.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], DesktopQr.Create(invite.Link)[..4]);
        Assert.True(connection.ChatExtras && connection.GroupPins && connection.BotSearch);
    }

    [Fact]
    public async Task RefusedPairingIsALinkFailure()
    {
        var error = await Assert.ThrowsAsync<LinkException>(() => PairAsync(approve: false));
        Assert.Equal("Подключение отклонено на телефоне.", error.Message);
    }

    [Fact]
    public async Task ListsChatsOfEveryKind()
    {
        var chats = (await (await ConnectAsync()).ChatsAsync()).Chats;
        // Order sorts the kinds, so the check does not depend on the order in which the phone
        // lists its chats.
        Assert.Equal(["bot", "channel", "group", "personal"], chats.Select(chat => chat.Kind).Order());
        Assert.False(chats.Single(chat => chat.Kind == "channel").CanSend);
    }

    [Fact]
    public async Task ReadsTheNewestPageThenEarlierOnes()
    {
        var connection = await ConnectAsync();
        var newest = await connection.MessagesAsync("user:anna");
        Assert.Equal("Сообщение 45", newest.Messages[^1].Text);
        Assert.True(newest.HasEarlier);
        // Passing the oldest shown message's id asks for the page before it. The expected texts
        // fit pages of 20, 26–45 and then 6–25, ending with 1–5, where HasEarlier is false.
        var earlier = await connection.MessagesAsync("user:anna", newest.Messages[0].Id);
        Assert.Equal("Сообщение 25", earlier.Messages[^1].Text);
        var oldest = await connection.MessagesAsync("user:anna", earlier.Messages[0].Id);
        Assert.Equal(["Сообщение 1", "Сообщение 5"], [oldest.Messages[0].Text, oldest.Messages[^1].Text]);
        Assert.False(oldest.HasEarlier);
    }

    [Fact]
    public async Task SendingTheSameIdTwiceAddsOneMessage()
    {
        var connection = await ConnectAsync();
        await connection.SendAsync("group:team", "Привет", "id-1", null);
        // The second call reuses "id-1", so this checks that the phone keeps only one outgoing
        // message for a repeated id.
        await connection.SendAsync("group:team", "Привет", "id-1", null);
        var messages = (await connection.MessagesAsync("group:team")).Messages;
        Assert.Single(messages, message => message.Id == "id-1" && message.Outgoing);
        Assert.Equal("Привет", (await connection.ChatsAsync()).Chats.Single(chat => chat.Owner == "group:team").Preview);
    }

    [Fact]
    public async Task ReplyQuotesTheMessage()
    {
        var connection = await ConnectAsync();
        // "team-2" is the message being answered. Its text and author come back as Quote and
        // QuoteAuthor on the new message.
        await connection.SendAsync("group:team", "Буду", "id-2", "team-2");
        var reply = (await connection.MessagesAsync("group:team")).Messages[^1];
        Assert.Equal(("Встреча в 15:00", "Мария"), (reply.Quote, reply.QuoteAuthor));
    }

    [Fact]
    public async Task ReactionIsKept()
    {
        var connection = await ConnectAsync();
        await connection.ReactAsync("user:anna", "anna-45", "🔥", "id-3");
        var message = (await connection.MessagesAsync("user:anna")).Messages[^1];
        Assert.Equal("🔥", message.MyReaction);
        Assert.True(message.HasReactions);
    }

    [Fact]
    public async Task PinsAndUnpinsInAGroup()
    {
        var connection = await ConnectAsync();
        await connection.SetPinnedAsync("group:team", "team-1", true, "id-4");
        var pinned = await connection.MessagesAsync("group:team");
        Assert.True(pinned.CanPin);
        Assert.Equal(new PinnedMessage("team-1", "Всем привет"), pinned.Pinned);
        // Unpinning uses a fresh request id; afterwards the page reports no pinned message.
        await connection.SetPinnedAsync("group:team", "team-1", false, "id-5");
        Assert.Null((await connection.MessagesAsync("group:team")).Pinned);
    }

    [Fact]
    public async Task UploadsAFileAndDownloadsTheSameBytes()
    {
        var connection = await ConnectAsync();
        // 150,000 random bytes make any reordering or loss on the round trip show in the final
        // byte comparison.
        var content = RandomNumberGenerator.GetBytes(150_000);
        var reports = new List<int>();
        var progress = new Recorder(reports);
        await connection.SendAttachmentAsync("user:anna", "Отчёт", "отчёт.pdf", "application/octet-stream",
            content.Length, new MemoryStream(content), "id-6", progress, replyTo: "anna-1");
        // reports[^1] is read right after the await. This works only because Recorder adds each
        // report on the caller's thread.
        Assert.Equal(100, reports[^1]);
        var message = (await connection.MessagesAsync("user:anna")).Messages[^1];
        // The expected hash is the content's SHA-256 as lowercase hex, which is how the attachment
        // record describes it.
        Assert.Equal(new ChatAttachment("отчёт.pdf", "application/octet-stream", content.Length,
            Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(), true), message.Attachment);
        Assert.Equal(("Отчёт", "Сообщение 1"), (message.Text, message.Quote));
        var output = new MemoryStream();
        await connection.DownloadAsync("user:anna", message, output, progress);
        Assert.Equal(content, output.ToArray());
    }

    [Fact]
    public async Task FindsAndOpensACatalogueBot()
    {
        var connection = await ConnectAsync();
        var found = await connection.SearchBotsAsync("@weather");
        Assert.True(found.Available);
        var bot = Assert.Single(found.Chats);
        // Opening a found bot returns a chat with the same Owner and adds it to the chat list.
        Assert.Equal(bot.Owner, (await connection.OpenBotAsync(bot.Owner)).Owner);
        Assert.Contains((await connection.ChatsAsync()).Chats, chat => chat.Owner == bot.Owner);
    }

    [Fact]
    public async Task SearchWithoutACatalogueIsUnavailable()
    {
        var found = await (await PairAsync(catalogue: false)).Connection.SearchBotsAsync("погода");
        Assert.False(found.Available);
        Assert.Empty(found.Chats);
    }

    [Fact]
    public async Task RefusedRequestLeavesTheLinkUp()
    {
        var connection = await ConnectAsync();
        // Channels have CanSend false, so the phone refuses this request. Expired stays false, and
        // the following ChatsAsync shows the link still works.
        var error = await Assert.ThrowsAsync<LinkException>(() => connection.SendAsync("channel:news", "Привет", "id-7", null));
        Assert.False(error.Expired);
        Assert.NotEmpty((await connection.ChatsAsync()).Chats);
    }

    [Fact]
    public async Task DisconnectMakesThePhoneForgetAndLaterCallsExpire()
    {
        var connection = await ConnectAsync();
        var phone = (Phone)opened[0];
        await connection.DisconnectAsync();
        // The phone drops the link on its own schedule after DisconnectAsync, so this polls for up
        // to 5 seconds.
        Assert.True(SpinWait.SpinUntil(() => !phone.Linked, 5000));
        Assert.True((await Assert.ThrowsAsync<LinkException>(connection.ChatsAsync)).Expired);
    }

    [Fact]
    public async Task PhoneLeavingExpiresTheLink()
    {
        var connection = await ConnectAsync();
        opened[0].Dispose();
        var error = await Assert.ThrowsAsync<LinkException>(async () =>
        {
            // The connection notices the phone's departure only after some delay, so this retries
            // up to 100 times, 50 ms apart. The first LinkException ends the loop; if none comes,
            // ThrowsAsync fails the test.
            for (var tries = 0; tries < 100; tries++)
            {
                await connection.ChatsAsync();
                await Task.Delay(50);
            }
        });
        Assert.True(error.Expired);
    }

    [Fact]
    public void WindowFindsItsBrandMark()
    {
        // Reads the Mayday.Desktop assembly's embedded resource set and looks for an entry keyed
        // assets/brand.path.
        using var resources = typeof(DesktopInvite).Assembly.GetManifestResourceStream("Mayday.Desktop.g.resources")!;
        using var reader = new ResourceReader(resources);
        Assert.Contains(reader.Cast<System.Collections.DictionaryEntry>(), entry => (string)entry.Key == "assets/brand.path");
    }

    /// <summary>Records reports as they come, unlike Progress, which posts them later.</summary>
    private sealed class Recorder(List<int> reports) : IProgress<int>
    {
        /// <summary>
        /// Adds synchronously, so every report is already in the list when the awaited call
        /// returns.
        /// </summary>
        public void Report(int value) => reports.Add(value);
    }
}
