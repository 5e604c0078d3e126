/*
 * Builds a pairing invitation from a random secret and a relay address. From these two values it
 * derives the pairing link, room id, relay proof, per-direction keys, a six-digit verification
 * code and the WebSocket address. Every derived value goes through one domain-prefixed SHA-256
 * helper, so changing that prefix changes every value both sides compute. The chat and message
 * records format times, initials, subtitles and previews for display.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Microsoft.Win32;
using System.Net.WebSockets;
using System.Windows.Controls.Primitives;


namespace Mayday.Desktop;

/// <summary>Pairing invitation that links the desktop client through a relay.</summary>
internal sealed record DesktopInvite(Uri Relay, string Secret)
{
    public const string DefaultRelay = "https://203.0.113.10/mayday";

    public static DesktopInvite Create(string relay = DefaultRelay, bool test = false)
    {
        var uri = Uri.TryCreate(relay, UriKind.Absolute, out var value) ? value : null;
        // The relay must be absolute and have no user info, fragment or query. It must use https,
        // or http only when test is set and the host is loopback; anything else throws
        // FormatException.
        if (uri is null || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0 || (uri.Scheme != "https" && !(test && uri.IsLoopback && uri.Scheme == "http")))
            throw new FormatException("Недопустимый адрес узла Mayday.");
        // The 32 random bytes become a 64-character lowercase hex secret.
        return new DesktopInvite(uri, Hex(RandomNumberGenerator.GetBytes(32)));
    }

    public string Link => "mayday://desktop/v1/" + Secret + "/" + Hex(Digest("relay:" + Relay.AbsoluteUri.TrimEnd('/'))).Substring(0, 16);
    public string Room => Hex(Digest("room:" + Secret)).Substring(0, 32);
    public string RelayProof => Hex(Digest("relay-proof:" + Secret));
    /// <summary>
    /// The direction label is hashed with the secret, so each direction gets a distinct 32-byte
    /// key.
    /// </summary>
    public byte[] Key(string direction) => Digest(direction + ":" + Secret);
    public string Verification
    {
        // The first three digest bytes are read as a big-endian 24-bit number and reduced modulo
        // 1,000,000. For example, bytes 00 01 00 give 256, which prints as "000256".
        get { var d = Digest("verify:" + Secret); return ((d[0] << 16 | d[1] << 8 | d[2]) % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// An https relay maps to wss and anything else to ws, so a relay path of /mayday becomes
    /// /mayday/v1/desktop-link.
    /// </summary>
    public Uri Socket => new UriBuilder(Relay)
    {
        Scheme = Relay.Scheme == "https" ? "wss" : "ws",
        Path = Relay.AbsolutePath.TrimEnd('/') + "/v1/desktop-link"
    }.Uri;

    private static byte[] Digest(string value) => SHA256.HashData(Encoding.UTF8.GetBytes("mayday-desktop-v1:" + value));
    private static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
}

/// <summary>One chat row in the chat list.</summary>
internal sealed record Chat(string Owner, string Name, string Preview, long TimestampMs,
    string? Kind = null, bool? CanSend = null, bool? CanAttach = null, bool MiniApp = false, string? Username = null)
{
    /// <summary>
    /// Takes the uppercased first letters of up to two words, so an empty name yields "".
    /// </summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(word => word.Length > 0).Take(2).Select(word => char.ToUpperInvariant(word[0])));
    /// <summary>
    /// A zero timestamp shows nothing. Times since local midnight today show HH:mm, and older ones
    /// show dd.MM.
    /// </summary>
    public string Time => TimestampMs == 0 ? "" :
        DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).ToLocalTime()
            .ToString(TimestampMs >= new DateTimeOffset(DateTime.Today).ToUnixTimeMilliseconds() ? "HH:mm" : "dd.MM");
    public string Subtitle => Kind switch
    {
        "group" => "Группа",
        "channel" => "Канал",
        "bot" => MiniApp ? "Бот · мини-приложение" : "Бот",
        _ => "Личный чат"
    };
    /// <summary>
    /// A bot with an empty preview shows its subtitle instead.
    /// </summary>
    public string ListPreview => Kind == "bot" && string.IsNullOrEmpty(Preview) ? Subtitle : Preview;
}

/// <summary>A message shown in an open chat.</summary>
internal sealed record ChatMessage(string Id, string Text, bool Outgoing, long TimestampMs, string DeliveryStatus,
    string? Author = null, string? Quote = null, string? QuoteAuthor = null,
    string? ReactionSummary = null, string? MyReaction = null, ChatAttachment? Attachment = null, bool ShowAuthor = false)
{
    public string Time => DateTimeOffset.FromUnixTimeMilliseconds(TimestampMs).ToLocalTime().ToString("HH:mm");
    /// <summary>
    /// Falls back to the attachment name, then to an empty string.
    /// </summary>
    public string Preview => !string.IsNullOrWhiteSpace(Text) ? Text : Attachment?.Name ?? "";
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public bool HasQuote => !string.IsNullOrWhiteSpace(Quote);
    public bool HasReactions => !string.IsNullOrWhiteSpace(ReactionSummary);
    public bool HasAttachment => Attachment != null;
}
