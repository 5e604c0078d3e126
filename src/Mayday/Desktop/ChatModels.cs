using System.Text.Json.Serialization;

namespace Mayday.Desktop;

// MARK: - file attachment helpers

/// Description of an attachment (file) carried by a message (server field)
/// without its content. The name/size/mime come from the encrypted meta; the
/// stable content identifier (sha256) is the routing and deduplication key; Ready
/// - the flag of the current local file state. Unlike image, these are not
/// rendered inline: in the chat a file is a compact row (icon + name + size),
/// clicking is a view or save request.
internal sealed record ChatAttachment(string Name, string Mime, long Size,
                                      string Sha256, bool Ready)
{
    /// <summary>
    /// A null Mime yields false rather than throwing. The prefix match ignores case, so "IMAGE/PNG"
    /// also counts.
    /// </summary>
    public bool IsImage =>
        Mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

    /// The image can be shown in the viewer here: the content type is an image
    /// and the size fits into a single-blob upload (you don't need to swipe
    /// through all the chunks for a view - only for a save). Everything that
    /// doesn't fit is just saved as a file, with the same naming.
    public bool CanPreview => IsImage && Size <= 20L * 1024 * 1024;

    /// Action on click: preview or save; the one label is used both on the card
    /// and in the context menu so the two entry points don't diverge.
    public string Action => CanPreview ? "Посмотреть фото" : "Сохранить файл";

    /// <summary>
    /// Below 1 MiB the size shows as whole kilobytes, truncated and never under 1, so 0 or 500
    /// bytes shows "1 КБ" and 5000 shows "4 КБ". From 1 MiB up it shows megabytes with at most one
    /// decimal in the current culture, so 1048576 shows "1 МБ" and 1572864 shows "1.5 МБ".
    /// </summary>
    public string SizeLabel => Size < 1 << 20
        ? $"{Math.Max(1L, Size / 1024)} КБ"
        : $"{Size / (double)(1 << 20):0.#} МБ";
}

/// The currently pinned message: id, which the context menu asks inside with,
/// and the text for the bar above the chat.
internal sealed record PinnedMessage(string Id, string Text);

/// A snapshot of the chat being viewed: both root lists, the currently opened
/// chat's messages, the "earlier" flag, and the pin state. The chat panel
/// renders it completely (lists, current chat, pinned), so keyboard navigation
/// moves the selection between chats without a server round trip.
internal sealed record ChatSnapshot(Chat[] Chats, ChatMessage[] Messages,
                                    bool HasEarlier, PinnedMessage Pinned = null,
                                    bool CanPin = false);

/// The list of bots the user can open a `MsgDM` chat with without the other
/// side's messenger handle: from the `bots` microservice's `GET /admin/users`
/// list (ships bots + system bot). Available = false when the microservice
/// isn't configured (MAYDAY_BOTS_URL is empty) - then the UI shows a hint that
/// the microservice is needed instead of an empty list.
internal sealed record BotSearchResult(bool Available, Chat[] Chats);

/// A failure while working with a pairing link: expired or already used - marked, so
/// the UI shows the description and immediately starts a request for a new one,
/// without waiting a tick.
internal sealed class LinkException(string message, bool expired = false) : Exception(message)
{
    /// <summary>
    /// This defaults to false, so any link failure not marked as expired or used leaves it unset.
    /// </summary>
    public bool Expired { get; } = expired;
}
