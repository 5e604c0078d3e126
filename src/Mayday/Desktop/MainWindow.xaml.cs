/*
 * Drives the desktop chat window: it pairs with a phone through a QR invite, then polls chats and
 * messages every four seconds and lets the user send text, replies, reactions, pin changes and
 * file attachments, and download or preview attachments. The single live link is held in
 * `connection`; each async handler captures it as `active` and, after every await, compares by
 * reference so results that arrive after the link was replaced or released are dropped. Counters
 * (`botSearchGeneration`, `selectionGeneration`, `messageRequest` with `lastMessageResponse`)
 * discard stale search, selection and message responses the same way. Busy flags such as
 * `sending`, `transferring`, `reacting`, `changingPin` and `refreshing` block overlapping
 * operations, and UpdateComposer recomputes button states from them and from `online`.
 * ReleaseConnection resets all of this state back to the pairing screen.
 */
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Mayday.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Message being replied to; its Id goes with the next text or file send, and ClearDraft or a
    /// successful send drops it.
    /// </summary>
    private ChatMessage? replyDraft;
    /// <summary>
    /// Staged attachment; while it is non-null, Send routes to SendAttachmentAsync instead of
    /// sending text.
    /// </summary>
    private FileDraft? fileDraft;
    /// <summary>
    /// transferring is set during any upload or download; reacting and changingPin each allow only
    /// one reaction or pin request in flight.
    /// </summary>
    private bool transferring, reacting, changingPin;
    /// <summary>
    /// The approved phone link, null while pairing or after release; every handler that awaits
    /// compares its captured copy against this field before touching the UI.
    /// </summary>
    private DesktopConnection? connection;
    /// <summary>
    /// Token source of the pairing attempt in progress; a new attempt or closing the window cancels
    /// it.
    /// </summary>
    private CancellationTokenSource? pairing;
    /// <summary>
    /// Owner key of the open chat; null means no chat is open, and most actions do nothing then.
    /// </summary>
    private string? selectedOwner;
    /// <summary>
    /// Whether older messages exist; periodic polls set it only while no earlier pages are loaded,
    /// after that LoadEarlier owns it.
    /// </summary>
    private bool hasEarlier;
    private PinnedMessage? pinnedMessage;
    private bool canPin;
    /// <summary>
    /// messageRequest numbers each message fetch; lastMessageResponse is the highest number
    /// applied, so a slow older poll cannot overwrite a newer result.
    /// </summary>
    private long messageRequest, lastMessageResponse;
    /// <summary>
    /// Each tick calls RefreshAsync; the chat list itself is reloaded at most every 12 seconds
    /// inside it.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };
    private Chat[] chats = [];
    /// <summary>
    /// latest holds the page from the most recent poll; past holds older pages fetched by
    /// LoadEarlier, oldest first.
    /// </summary>
    private ChatMessage[] latest = [], past = [];
    /// <summary>
    /// updatingList suppresses ChatSelected while the list is rebuilt; online mirrors the last
    /// SetStatus call and gates every network action.
    /// </summary>
    private bool refreshing, updatingList, sending, online, dark;
    /// <summary>
    /// Route of the last pairing attempt, reused by the plain Connect button.
    /// </summary>
    private bool directRoute;
    /// <summary>
    /// Chat kind taken from the filter button's Tag; an empty string shows every kind.
    /// </summary>
    private string filter = "";
    /// <summary>
    /// Last text message not yet confirmed; a resend of identical owner, text and reply target
    /// reuses its Id.
    /// </summary>
    private PendingMessage? retry;
    /// <summary>
    /// Environment.TickCount64 of the last chat-list load; zero forces a load on the next refresh.
    /// </summary>
    private long roomsLoadedAt;
    private int botSearchGeneration;
    private int selectionGeneration;
    /// <summary>
    /// searchingBots is true while a catalog query is pending and pauses timer refreshes;
    /// botSearchFailed selects the unavailable notice.
    /// </summary>
    private bool searchingBots, botSearchFailed;
    private Chat[] botMatches = [];
    /// <summary>
    /// Lets only one catalog search run at a time.
    /// </summary>
    private readonly SemaphoreSlim catalogRequests = new(1, 1);
    private static readonly string[] ReactionChoices =
    [
        "❤️", "👍", "👎", "🔥", "🥰", "👏", "😁", "😂", "😮", "😢", "🎉", "🙏"
    ];

    private void OpenMessageMenu(object sender, RoutedEventArgs e)
    {
        // A menu needs both a message and an open chat; owner is captured so each action checks it
        // is still the selected chat when clicked.
        if (sender is not FrameworkElement { DataContext: ChatMessage message }
                || selectedOwner is not string owner)
            return;
        // Marks the routed event handled so it stops bubbling to parent elements.
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        menu.SetResourceReference(ContextMenu.BackgroundProperty, "Surface");
        menu.SetResourceReference(Control.ForegroundProperty, "Ink");
        // Replies and reactions exist only when the phone reports chat extras.
        if (connection?.ChatExtras == true)
        {
            // Comparing with false means Reply still shows when the chat is missing from the list.
            if (SelectedChat?.CanSend != false)
                AddAction(menu, "Ответить", (_, _) => SetReply(message));
            var reactions = new MenuItem { Header = "Поставить реакцию" };
            foreach (var emoji in ReactionChoices)
            {
                var choice = new MenuItem
                {
                    Header = emoji,
                    IsCheckable = true,
                    IsChecked = message.MyReaction == emoji,
                    FontFamily = new FontFamily("Segoe UI Emoji")
                };
                // Each item captures its own emoji; ReactAsync ignores the click while another
                // reaction is in flight.
                choice.Click += async (_, _) => await ReactAsync(owner, message, emoji);
                reactions.Items.Add(choice);
            }
            menu.Items.Add(reactions);
        }
        if (canPin)
        {
            // Pin state is read when the menu opens, so the item toggles: pinned messages get
            // Unpin, others Pin.
            var isPinned = pinnedMessage?.Id == message.Id;
            AddAction(menu, isPinned ? "Открепить сообщение" : "Закрепить сообщение",
                async (_, _) => await ChangePinAsync(owner, message.Id, !isPinned));
        }
        if (message.HasText)
            AddAction(menu, "Копировать текст", (_, _) => CopyText(message.Text));
        if (message.Attachment is { } file)
        {
            if (file.CanPreview)
                AddAction(menu, "Посмотреть фото", async (_, _) => await OpenAttachmentAsync(message, true));
            AddAction(menu, "Сохранить файл…", async (_, _) => await OpenAttachmentAsync(message, false));
        }
        // With no extras, no pin right, no text and no attachment the menu stays empty and is not
        // shown.
        if (menu.Items.Count > 0)
            menu.IsOpen = true;
    }

    private async void RemovePinClick(object sender, RoutedEventArgs e)
    {
        if (selectedOwner is { } owner && pinnedMessage is { } message)
            await ChangePinAsync(owner, message.Id, false);
    }

    /// <summary>
    /// Needs pin support, a pin right from the last message response, an online link, no pin change
    /// in flight and the chat still open. A fresh identifier goes with each request, and on success
    /// the messages are fetched again so the pin bar shows the new state; exceptions that are not
    /// link failures propagate.
    /// </summary>
    private async Task ChangePinAsync(string owner, string id, bool pinned)
    {
        var active = connection;
        if (active?.GroupPins != true || !canPin || !online || changingPin || owner != selectedOwner)
            return;
        changingPin = true;
        try
        {
            await active.SetPinnedAsync(owner, id, pinned, Guid.NewGuid().ToString("N"));
            if (ReferenceEquals(active, connection) && owner == selectedOwner)
                await UpdateMessagesAsync(active, owner);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            // Failures are shown only while the same link and chat remain, so a late error does
            // not land on another chat.
            if (ReferenceEquals(active, connection) && owner == selectedOwner)
                ShowActionError(error);
        }
        finally { changingPin = false; }
    }

    private static void AddAction(ContextMenu menu, string label, RoutedEventHandler action)
    {
        var item = new MenuItem { Header = label };
        item.Click += action;
        menu.Items.Add(item);
    }

    /// <summary>
    /// Clipboard.SetText throws a COMException, an ExternalException, when another process holds
    /// the clipboard; the user gets a retry notice instead of a crash.
    /// </summary>
    private void CopyText(string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException)
        {
            ActionNotice.Text = "Буфер обмена занят. Попробуйте ещё раз.";
        }
    }

    /// <summary>
    /// Same pattern as ChangePinAsync: one reaction at a time, a fresh identifier per request, and
    /// a message reload afterwards. Errors are shown as long as the link is unchanged, even if
    /// another chat was opened meanwhile.
    /// </summary>
    private async Task ReactAsync(string owner, ChatMessage message, string emoji)
    {
        var active = connection;
        if (active?.ChatExtras != true || !online || reacting || owner != selectedOwner)
            return;
        reacting = true;
        try
        {
            await active.ReactAsync(owner, message.Id, emoji, Guid.NewGuid().ToString("N"));
            if (ReferenceEquals(active, connection) && owner == selectedOwner)
                await UpdateMessagesAsync(active, owner);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection))
                ShowActionError(error);
        }
        finally { reacting = false; }
    }

    /// <summary>
    /// Replying drops a staged file, while Stage keeps an existing reply, so a file can carry a
    /// reply but a reply replaces a file.
    /// </summary>
    private void SetReply(ChatMessage message)
    {
        fileDraft = null;
        replyDraft = message;
        DraftTitle.Text = string.IsNullOrEmpty(message.Author)
            ? "Ответ на сообщение" : "Ответ · " + message.Author;
        DraftPreview.Text = message.Preview;
        DraftBar.Visibility = Visibility.Visible;
        Composer.Focus();
        UpdateComposer();
    }

    private void ClearDraftClick(object sender, RoutedEventArgs e) => ClearDraft();

    /// <summary>
    /// Clears both drafts together; callers that only want to drop a reply also lose a staged file.
    /// </summary>
    private void ClearDraft()
    {
        replyDraft = null;
        fileDraft = null;
        DraftBar.Visibility = Visibility.Collapsed;
        UpdateComposer();
    }

    /// <summary>
    /// Stages a file for the next Send. A reply staged before stays and goes with the file.
    /// </summary>
    private void Stage(FileDraft draft)
    {
        fileDraft = draft;
        // Any kind other than image or video gets the generic file title.
        DraftTitle.Text = draft.Kind switch
        {
            "image" => "Изображение",
            "video" => "Видео",
            _ => "Файл"
        };
        DraftPreview.Text = draft.Name;
        DraftBar.Visibility = Visibility.Visible;
        Composer.Focus();
        UpdateComposer();
    }

    /// <summary>
    /// Attaching needs an online link with no transfer running, chat extras, and a selected chat
    /// that allows attachments.
    /// </summary>
    private bool CanDraftFile => online && !transferring
            && connection?.ChatExtras == true && SelectedChat is { CanAttach: true };

    private void ChooseAttachment(object sender, RoutedEventArgs e)
    {
        if (!CanDraftFile)
            return;
        var dialog = new OpenFileDialog
        {
            Title = "Прикрепить файл",
            CheckFileExists = true,
            Filter = "Все файлы|*.*"
        };
        // ShowDialog returns a nullable bool; only an explicit true stages the file.
        if (dialog.ShowDialog(this) == true)
            StageFile(dialog.FileName);
    }

    private void AttachmentDragOver(object sender, DragEventArgs e)
    {
        // Non-file drags are left unhandled for other handlers; for files the effect tells the
        // user whether a drop would be accepted.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        e.Effects = CanDraftFile ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void AttachmentDrop(object sender, DragEventArgs e)
    {
        // The pattern requires a non-empty string array, so empty or non-file drops fall through
        // untouched.
        if (!CanDraftFile || e.Data.GetData(DataFormats.FileDrop) is not string[] {Length: > 0} files)
            return;
        e.Handled = true;
        // Several files are refused as a whole with a notice; nothing is staged.
        if (files.Length != 1)
        {
            ActionNotice.Text = "Прикрепляйте по одному файлу.";
            return;
        }
        StageFile(files[0]);
    }

    private void PasteAttachment(object sender, DataObjectPastingEventArgs e)
    {
        if (!CanDraftFile)
            return;
        // Pasting exactly one copied file stages it; CancelCommand stops the paste from inserting
        // text.
        if (e.SourceDataObject.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files)
        {
            e.CancelCommand();
            StageFile(files[0]);
        }
        else if (e.SourceDataObject.GetDataPresent(DataFormats.Bitmap)
                && !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            try
            {
                // Falls back to the clipboard image when the data object's bitmap entry is not a
                // BitmapSource.
                if (e.SourceDataObject.GetData(DataFormats.Bitmap) is not BitmapSource image)
                    image = Clipboard.GetImage();
                // The product is taken as long so large sizes cannot overflow int; 4000×3000 is
                // exactly 12,000,000 and passes, while 5000×5000 = 25,000,000 is refused.
                if (image is null || (long)image.PixelWidth * image.PixelHeight > 12_000_000)
                {
                    ActionNotice.Text = "Изображение из буфера слишком большое. Прикрепите его файлом.";
                    return;
                }
                // The pasted image is encoded to PNG in memory; the draft carries bytes instead of
                // a path, and the upload names it image/png.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                Stage(new FileDraft("Изображение.png", "image", null, stream.ToArray()));
            }
            catch (Exception error) when (error is ExternalException or IOException or NotSupportedException)
            {
                ActionNotice.Text = "Не удалось вставить изображение.";
            }
        }
    }

    /// <summary>
    /// Existence is checked only at staging; if the file goes away before Send, the FileStream
    /// throws IOException and SendAttachmentAsync shows a notice.
    /// </summary>
    private void StageFile(string path)
    {
        if (!File.Exists(path))
        {
            ActionNotice.Text = "Файл недоступен.";
            return;
        }
        var name = Path.GetFileName(path);
        // The extension is lowered first, so "Photo.JPG" gives ".jpg" and kind image; kind only
        // picks the draft title, as files from disk upload as application/octet-stream.
        var kind = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" or ".heic" => "image",
            ".mp4" or ".mov" or ".mkv" or ".avi" or ".3gp" or ".webm" => "video",
            _ => "file"
        };
        Stage(new FileDraft(name, kind, path, null));
    }

    /// <summary>
    /// Caption and reply target are captured before any await, so edits typed during the upload are
    /// not sent.
    /// </summary>
    private async Task SendAttachmentAsync()
    {
        var active = connection;
        var owner = selectedOwner;
        var draft = fileDraft;
        if (draft is null)
            return;
        var caption = Composer.Text;
        var replyTo = replyDraft?.Id;
        // Unlike text sends, the chat must be in the list and explicitly allow attachments.
        if (!online || sending || active is null || owner is null || SelectedChat?.CanAttach != true)
            return;
        // sending blocks text sends and transferring blocks downloads and a second attachment
        // while the upload runs.
        transferring = sending = true;
        ActionNotice.Text = "Отправляем файл…";
        UpdateComposer();
        try
        {
            // Progress created on the UI thread posts reports back to it; reports after a link
            // change or after the finally block cleared transferring are ignored, so a late
            // percentage cannot replace the final notice.
            var progress = new Progress<int>(value =>
            {
                if (ReferenceEquals(active, connection) && transferring)
                    ActionNotice.Text = $"Передано {value}%";
            });
            if (draft.Pixels is { } pixels)
            {
                using var source = new MemoryStream(pixels, false);
                await active.SendAttachmentAsync(owner, caption, draft.Name, "image/png",
                    source.Length, source, Guid.NewGuid().ToString("N"), progress, replyTo: replyTo);
            }
            else
            {
                // Path is non-null here because only StageFile creates drafts without pixel bytes,
                // and it always passes a path.
                using var source = new FileStream(draft.Path!, FileMode.Open, FileAccess.Read, FileShare.Read);
                await active.SendAttachmentAsync(owner, caption, draft.Name,
                    "application/octet-stream", source.Length, source,
                    Guid.NewGuid().ToString("N"), progress, replyTo: replyTo);
            }
            // If the link changed or a different file was staged or cleared meanwhile, the
            // composer is left alone and no refresh runs.
            if (!ReferenceEquals(active, connection) || !ReferenceEquals(fileDraft, draft))
                return;
            // Text is cleared only if the user stayed in the chat and did not edit the caption
            // meanwhile. The sent file and its reply target are cleared either way.
            if (selectedOwner == owner && Composer.Text == caption)
                Composer.Clear();
            // ClearDraft also drops the sent file draft; a reply the user switched to during the
            // upload is kept, and so is the sent file.
            if (replyDraft?.Id == replyTo)
                ClearDraft();
            // Forces a chat-list reload so the sent file shows in the chat preview.
            await RefreshAsync(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // File read failures only set a notice; the connection status is unchanged.
            ShowActionError(error);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection))
                HandleFailure(error);
        }
        finally
        {
            sending = transferring = false;
            UpdateComposer();
        }
    }

    private async void AttachmentClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ChatMessage { Attachment: { } file } message })
            await OpenAttachmentAsync(message, file.CanPreview);
    }

    /// <summary>
    /// A preview downloads the whole file into memory and opens it in a window; a save first asks
    /// for a location and then streams through a temporary file. Only transferring is set, so text
    /// can still be sent during a download.
    /// </summary>
    private async Task OpenAttachmentAsync(ChatMessage message, bool preview)
    {
        var active = connection;
        var owner = selectedOwner;
        if (transferring || active is null || owner is null || message.Attachment is null || !online)
            return;
        transferring = true;
        ActionNotice.Text = preview ? "Готовим фото…" : "Сохраняем файл…";
        UpdateComposer();
        try
        {
            var progress = new Progress<int>(value =>
            {
                if (ReferenceEquals(active, connection) && transferring)
                    ActionNotice.Text = $"Загружено {value}%";
            });
            if (preview)
            {
                using var output = new MemoryStream();
                await active.DownloadAsync(owner, message, output, progress);
                // The photo opens only if the same link and chat are still active.
                if (ReferenceEquals(active, connection) && owner == selectedOwner)
                    ShowPhoto(message.Attachment.Name, output.ToArray());
                return;
            }
            // Cancelling the save dialog returns here and finally clears the busy state.
            var target = SaveLocation(message.Attachment.Name);
            if (target is null)
                return;
            await SaveAsync(target, output => active.DownloadAsync(owner, message, output, progress));
            if (ReferenceEquals(active, connection))
                ActionNotice.Text = "Файл сохранён.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or FormatException or NotSupportedException)
        {
            ShowActionError(error);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection))
                HandleFailure(error);
        }
        finally
        {
            transferring = false;
            UpdateComposer();
        }
    }

    /// <summary>
    /// OnLoad decodes during EndInit so the memory stream can be disposed when the method returns;
    /// DecodePixelWidth caps the decoded width at 1800 pixels, and Freeze makes the bitmap
    /// immutable.
    /// </summary>
    private void ShowPhoto(string name, byte[] bytes)
    {
        using var memory = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1800;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        // Built on the first Save click and reused; it writes the original downloaded bytes, not
        // the downscaled decoded image.
        Func<Stream, Task>? write = null;
        var panel = new DockPanel { Margin = new Thickness(14) };
        var save = new Button
        {
            Content = "Сохранить фото…",
            Style = (Style)FindResource("Action"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(save, Dock.Top);
        panel.Children.Add(save);
        panel.Children.Add(new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform });
        // The viewer is at most 900×720 and never larger than the main window.
        var dialog = new Window
        {
            Owner = this,
            Title = name,
            Width = Math.Min(900, ActualWidth),
            Height = Math.Min(720, ActualHeight),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("Workspace"),
            Content = panel
        };
        save.Click += async (_, _) =>
        {
            if (SaveLocation(name, dialog) is not { } target) return;
            try { await SaveAsync(target, write ??= output => output.WriteAsync(bytes).AsTask()); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { ShowActionError(error); }
        };
        // Show is non-modal, so the main window stays usable while the photo is open.
        dialog.Show();
    }

    /// <summary>
    /// Each character that Windows forbids in file names becomes an underscore and leading or
    /// trailing dots and spaces are trimmed: "a:b?.txt" becomes "a_b_.txt", and "..." becomes
    /// empty, so the default name is offered.
    /// </summary>
    private string? SaveLocation(string name, Window? owner = null)
    {
        var safeName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить вложение",
            FileName = safeName.Length > 0 ? safeName : "mayday-file",
            OverwritePrompt = true
        };
        return dialog.ShowDialog(owner ?? this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Writes into a hidden temporary file next to the target, created with CreateNew so no
    /// existing file is overwritten, then moves it over the target. If writing or moving fails,
    /// finally deletes the partial file; after a successful move it no longer exists. The buffer is
    /// 384 KiB with asynchronous I/O.
    /// </summary>
    private static async Task SaveAsync(string target, Func<Stream, Task> write)
    {
        var directory = Path.GetDirectoryName(target)!;
        var temporary = Path.Combine(directory, $".mayday-{Guid.NewGuid():N}.part");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 384 * 1024, true))
            {
                await write(output);
            }
            // Temporary and target share a directory, so the overwrite is a rename on the same
            // volume and the target only ever holds a finished file.
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// An expired link goes through HandleFailure, which releases the connection; other errors only
    /// set the action notice.
    /// </summary>
    private void ShowActionError(Exception error)
    {
        if (error is LinkException { Expired: true })
        {
            HandleFailure(error);
            return;
        }
        ActionNotice.Text = error is IOException or UnauthorizedAccessException
            ? "Не удалось прочитать или сохранить файл."
            : error is FormatException or NotSupportedException
                ? "Этот формат фото можно сохранить через меню сообщения."
                : Friendly(error);
    }

    /// <summary>
    /// Null when no chat is open or the open chat has left the list.
    /// </summary>
    private Chat? SelectedChat => chats.FirstOrDefault(chat => chat.Owner == selectedOwner);

    /// <summary>
    /// Loads the brand mark geometry from an embedded resource, hooks paste into the composer,
    /// starts pairing once the window is loaded, and on close cancels pairing and releases the
    /// link.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        using var bundle = System.Windows.Application.GetResourceStream(new Uri("Assets/brand.path", UriKind.Relative)).Stream;
        using var path = new StreamReader(bundle);
        MaydayMark.Data = Geometry.Parse(path.ReadToEnd());
        DataObject.AddPastingHandler(Composer, PasteAttachment);
        timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) => await ConnectAsync();
        Closed += (_, _) => { pairing?.Cancel(); ReleaseConnection(); };
    }

    /// <summary>
    /// The plain button repeats the last route; the direct button forces the direct route.
    /// </summary>
    private async void ConnectClick(object sender, RoutedEventArgs e) => await ConnectAsync(directRoute);
    private async void DirectConnectClick(object sender, RoutedEventArgs e) => await ConnectAsync(true);

    /// <summary>
    /// Does nothing while a link exists. It cancels any earlier attempt, opens a candidate link,
    /// shows the QR and verification code, waits for approval and only then adopts the candidate.
    /// The using disposes the token source when the method ends, and finally clears pairing only if
    /// no newer attempt has replaced it.
    /// </summary>
    private async Task ConnectAsync(bool direct = false)
    {
        if (connection is not null)
            return;
        pairing?.Cancel();
        using var attempt = new CancellationTokenSource();
        pairing = attempt;
        directRoute = direct;
        DirectConnect.Visibility = Visibility.Collapsed;
        DesktopConnection? candidate = null;
        Qr.Source = null;
        QrStatus.Text = "Готовим QR-код…";
        VerificationCode.Text = "······";
        SetStatus("Подключаемся к узлу Mayday…", false);
        try
        {
            // An environment variable, when set, overrides the default relay.
            var invite = DesktopInvite.Create(
                Environment.GetEnvironmentVariable("MAYDAY_DESKTOP_RELAY") ?? DesktopInvite.DefaultRelay, false);
            candidate = await DesktopConnection.OpenAsync(invite, attempt.Token, direct);
            // A newer attempt or window close may have cancelled this one during the await; it
            // then quits silently and finally disposes the candidate.
            if (attempt.IsCancellationRequested)
                return;
            Qr.Source = QrImage(invite.Link);
            QrStatus.Text = "";
            VerificationCode.Text = invite.Verification;
            SetStatus("Ждём подтверждения на телефоне · QR-код действует две минуты", false);
            await candidate.WaitForApprovalAsync(attempt.Token);
            if (attempt.IsCancellationRequested)
                return;
            connection = candidate;
            ChatFilters.Visibility = candidate.ChatExtras ? Visibility.Visible : Visibility.Collapsed;
            if (!candidate.ChatExtras)
                filter = "";
            // Nulling the candidate keeps finally from disposing the now-adopted connection.
            candidate = null;
            Qr.Source = null;
            VerificationCode.Text = "······";
            QrStatus.Text = "Обновите QR-код";
            ConnectPanel.Visibility = Visibility.Collapsed;
            Workspace.Visibility = Visibility.Visible;
            Disconnect.Visibility = Visibility.Visible;
            timer.Start();
            // Rebuilds the list for the current filter and search before the first refresh, which
            // loads chats because roomsLoadedAt is zero.
            UpdateBotSearch();
            await RefreshAsync();
        }
        catch (Exception error) when (IsLinkFailure(error) || error is FormatException)
        {
            // A cancelled attempt leaves the screen to whichever attempt replaced it.
            if (attempt.IsCancellationRequested)
                return;
            Qr.Source = null;
            VerificationCode.Text = "······";
            QrStatus.Text = "QR-код недоступен";
            // The direct route is offered only after a failed attempt that did not use it.
            DirectConnect.Visibility = direct ? Visibility.Collapsed : Visibility.Visible;
            SetStatus(error is WebSocketException or HttpRequestException or OperationCanceledException
                ? "Узел Mayday недоступен. Повторите подключение."
                : Friendly(error), false);
        }
        finally
        {
            if (ReferenceEquals(pairing, attempt))
                pairing = null;
            candidate?.Dispose();
        }
    }

    private static BitmapImage QrImage(string url)
    {
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(DesktopQr.Create(url));
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The timer stops first so no poll races the disconnect. ended is true when the phone
    /// confirmed or the link had already expired; other link failures still release locally with a
    /// different status.
    /// </summary>
    private async void DisconnectClick(object sender, RoutedEventArgs e)
    {
        var active = connection;
        if (active is null)
            return;
        timer.Stop();
        Disconnect.IsEnabled = false;
        var ended = false;
        try
        {
            await active.DisconnectAsync();
            ended = true;
        }
        catch (LinkException error) when (error.Expired) { ended = true; }
        catch (Exception error) when (IsLinkFailure(error)) { }
        finally
        {
            ReleaseConnection();
            Disconnect.IsEnabled = true;
            SetStatus(ended ? "Телефон отключён" : "Связь с телефоном закрыта", false);
        }
    }

    /// <summary>
    /// Incrementing both generation counters invalidates any pending bot search or catalog
    /// selection, and nulling connection makes every in-flight handler's reference check fail.
    /// </summary>
    private void ReleaseConnection()
    {
        timer.Stop();
        connection?.Dispose();
        connection = null;
        selectedOwner = null;
        roomsLoadedAt = 0;
        botSearchGeneration++;
        selectionGeneration++;
        botMatches = [];
        searchingBots = botSearchFailed = false;
        ClearDraft();
        ActionNotice.Text = "";
        retry = null;
        chats = [];
        ResetSelection();
        Chats.ItemsSource = null;
        Timeline.ItemsSource = null;
        Search.Clear();
        Composer.Clear();
        Conversation.Visibility = Visibility.Collapsed;
        SelectChat.Visibility = Visibility.Visible;
        Workspace.Visibility = Visibility.Collapsed;
        ConnectPanel.Visibility = Visibility.Visible;
        Disconnect.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Timer ticks are skipped while a catalog search is pending, but forced reloads after a send
    /// still run. The chat list is fetched when forced, never loaded, or 12 seconds old, so with a
    /// four-second timer it is fetched about every third tick; messages are fetched on every run.
    /// </summary>
    private async Task RefreshAsync(bool reloadRooms = false)
    {
        var active = connection;
        if (active is null || refreshing || searchingBots && !reloadRooms)
            return;
        refreshing = true;
        try
        {
            var now = Environment.TickCount64;
            if (reloadRooms || roomsLoadedAt == 0 || now - roomsLoadedAt >= 12_000)
            {
                var loaded = await active.ChatsAsync();
                if (!ReferenceEquals(active, connection))
                    return;
                roomsLoadedAt = now;
                // Chat is a record, so SequenceEqual compares by value and an unchanged list is
                // not rebuilt.
                if (!chats.SequenceEqual(loaded.Chats))
                {
                    chats = loaded.Chats;
                    // If the open chat left the list, it is closed.
                    if (selectedOwner is not null && SelectedChat is null)
                        ResetSelection();
                    UpdateChatList();
                }
            }
            NoChats.Visibility = Chats.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            await UpdateMessagesAsync(active, selectedOwner);
            if (ReferenceEquals(active, connection))
                SetStatus(active.ChatExtras
                    ? "Телефон подключён"
                    : "Для вложений и групп обновите Mayday на телефоне", true);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection))
                HandleFailure(error);
        }
        finally { refreshing = false; }
    }

    /// <summary>
    /// Setting lastMessageResponse to messageRequest discards every fetch started before the
    /// switch. Clearing the composer means switching chats drops unsent text.
    /// </summary>
    private void ResetSelection()
    {
        selectedOwner = null;
        ClearDraft();
        latest = [];
        past = [];
        lastMessageResponse = messageRequest;
        RenderPinned(null, false);
        Timeline.ItemsSource = null;
        Conversation.Visibility = Visibility.Collapsed;
        SelectChat.Visibility = Visibility.Visible;
        Earlier.Visibility = Visibility.Collapsed;
        Composer.Clear();
    }

    /// <summary>
    /// Chats is null while InitializeComponent raises early events. Typing while a kind filter is
    /// active switches back to all chats and returns without starting a search here.
    /// </summary>
    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        if (Chats is null)
            return;
        if (filter.Length > 0 && !string.IsNullOrWhiteSpace(Search.Text))
        {
            AllChats.IsChecked = true;
            return;
        }
        UpdateBotSearch();
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        // A button without a string Tag yields the empty filter, meaning all chats.
        filter = (sender as RadioButton)?.Tag as string ?? "";
        if (Chats is not null)
            UpdateBotSearch();
    }

    /// <summary>
    /// Each call starts a new generation that cancels earlier searches and pending catalog
    /// selections, shows local matches at once, and starts a catalog query only with phone support,
    /// no kind filter and an acceptable query. The task is not awaited.
    /// </summary>
    private void UpdateBotSearch()
    {
        var generation = ++botSearchGeneration;
        ++selectionGeneration;
        botMatches = [];
        botSearchFailed = false;
        var active = connection;
        var query = Search.Text.Trim();
        searchingBots = active?.BotSearch == true && filter.Length == 0 && AcceptsBotSearch(query);
        UpdateChatList();
        if (!searchingBots || active is null)
            return;
        _ = FindBotsAsync(active, query, generation);
    }

    /// <summary>
    /// The 350 ms delay debounces typing: every keystroke bumps the generation, so only the query
    /// left standing after the pause proceeds. The generation and link are checked again after
    /// waiting for the semaphore, after the result and after an error, because each await can
    /// outlive the query.
    /// </summary>
    private async Task FindBotsAsync(DesktopConnection active, string query, int generation)
    {
        await Task.Delay(350);
        if (!ReferenceEquals(active, connection) || generation != botSearchGeneration)
            return;
        await catalogRequests.WaitAsync();
        try
        {
            if (!ReferenceEquals(active, connection) || generation != botSearchGeneration)
                return;
            var result = await active.SearchBotsAsync(query);
            if (!ReferenceEquals(active, connection) || generation != botSearchGeneration)
                return;
            botMatches = result.Chats;
            botSearchFailed = !result.Available;
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (!ReferenceEquals(active, connection) || generation != botSearchGeneration)
                return;
            // An expired link is released; other link failures mark the catalog unavailable.
            if (error is LinkException { Expired: true })
            {
                HandleFailure(error);
                return;
            }
            botSearchFailed = true;
        }
        finally
        {
            catalogRequests.Release();
        }
        if (!ReferenceEquals(active, connection) || generation != botSearchGeneration)
            return;
        // Only the current query clears the pending flag, so an older finished search cannot end a
        // newer one.
        searchingBots = false;
        UpdateChatList();
    }

    /// <summary>
    /// FormKC folds compatibility forms such as full-width letters, then text is lowercased and ё
    /// becomes е, so "  Ёлка " becomes "елка".
    /// </summary>
    private static string NormalizeSearch(string value) => value.Trim().Normalize(
        NormalizationForm.FormKC).ToLowerInvariant().Replace('ё', 'е');

    private static bool AcceptsBotSearch(string value)
    {
        if (value.Length > 80)
            return false;
        var query = NormalizeSearch(value);
        if (!query.StartsWith('@'))
            return query.Length >= 2 && query.Any(char.IsLetterOrDigit);
        var name = query[1..];
        return query is { Length: >= 3 and <= 33 }
            && name.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
    }

    /// <summary>
    /// An @ query matches the start of the username ignoring case, and "@" alone matches nothing.
    /// Otherwise the query is searched in the normalized name and preview and anywhere in the
    /// username; an empty query matches every chat.
    /// </summary>
    private static bool MatchesChat(Chat chat, string query)
    {
        if (query.StartsWith('@'))
            return query.Length > 1
                && chat.Username?.StartsWith(query[1..], StringComparison.OrdinalIgnoreCase) == true;
        return NormalizeSearch(chat.Name).Contains(query, StringComparison.Ordinal)
            || NormalizeSearch(chat.Preview).Contains(query, StringComparison.Ordinal)
            || chat.Username?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Catalog matches come first and DistinctBy keeps the first row per owner, so a bot that is
    /// also a local chat appears once, as its catalog entry. updatingList stops the SelectedItem
    /// assignment from opening a chat.
    /// </summary>
    private void UpdateChatList()
    {
        var query = NormalizeSearch(Search.Text);
        var visible = chats.Where(chat => (filter.Length == 0 || filter == chat.Kind)
            && MatchesChat(chat, query));
        var rows = botMatches.Concat(visible).DistinctBy(chat => chat.Owner).ToArray();
        updatingList = true;
        try
        {
            Chats.ItemsSource = rows;
            Chats.SelectedItem = rows.FirstOrDefault(chat => chat.Owner == selectedOwner);
            NoChats.Text = query.Length > 0
                ? searchingBots
                    ? "Ищем ботов…"
                    : botSearchFailed
                        ? "Каталог ботов временно недоступен"
                        : filter.Length == 0 && connection?.BotSearch == false && AcceptsBotSearch(query)
                            ? "Для поиска ботов обновите Mayday на телефоне"
                            : "Ничего не найдено"
                : filter == "group" ? "Групп пока нет"
                : filter == "channel" ? "Каналов пока нет" : "Чатов пока нет";
            // Chosen from the rows actually shown, catalog matches included.
            NoChats.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { updatingList = false; }
    }

    /// <summary>
    /// Ignores programmatic list changes and re-selecting the open chat. A bot picked from catalog
    /// results is opened on the phone first; the result replaces its existing row, keeping the old
    /// preview and timestamp, or is appended. The selection counter drops the result if a newer
    /// search or selection started during the await.
    /// </summary>
    private async void ChatSelected(object sender, SelectionChangedEventArgs e)
    {
        if (updatingList || connection is null
                || Chats.SelectedItem is not Chat { Owner: var owner } chat || owner == selectedOwner)
            return;
        var active = connection;
        var selection = ++selectionGeneration;
        if (active.BotSearch && chat.Kind == "bot" && botMatches.Any(result => result.Owner == owner))
        {
            try
            {
                var opened = await active.OpenBotAsync(owner);
                if (!ReferenceEquals(active, connection) || selection != selectionGeneration)
                    return;
                var previous = chats.FirstOrDefault(row => row.Owner == opened.Owner);
                chats = previous is null ? [..chats, opened]
                    : [.. chats.Select(row => row == previous
                        ? opened with { Preview = previous.Preview, TimestampMs = previous.TimestampMs }
                        : row)];
                chat = opened;
            }
            catch (Exception error) when (IsLinkFailure(error))
            {
                if (ReferenceEquals(active, connection) && selection == selectionGeneration)
                    ShowActionError(error);
                return;
            }
        }
        // Clears the previous chat's drafts and messages before the new owner is set.
        ResetSelection();
        selectedOwner = chat.Owner;
        ChatTitle.Text = chat.Name;
        ChatKind.Text = chat.Subtitle;
        Conversation.Visibility = Visibility.Visible;
        SelectChat.Visibility = Visibility.Collapsed;
        UpdateComposer();
        try
        {
            await UpdateMessagesAsync(active, chat.Owner);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection) && chat.Owner == selectedOwner)
                HandleFailure(error);
        }
    }

    /// <summary>
    /// Numbers the fetch before awaiting and drops it if the link, the chat or a newer applied
    /// fetch changed meanwhile: if poll 5 is slow and fetch 6 after a send lands first, poll 5 is
    /// discarded. The pin bar updates on every applied response, but the timeline re-renders only
    /// when messages changed, scrolling to the end only if no earlier pages are loaded. Link
    /// exceptions propagate to the caller.
    /// </summary>
    private async Task UpdateMessagesAsync(DesktopConnection active, string? owner)
    {
        if (owner is null)
            return;
        var request = ++messageRequest;
        var result = await active.MessagesAsync(owner);
        if (!ReferenceEquals(active, connection) || owner != selectedOwner
                || request <= lastMessageResponse)
            return;
        lastMessageResponse = request;
        RenderPinned(result.Pinned, active.GroupPins && result.CanPin);
        if (past.Length == 0)
            hasEarlier = result.HasEarlier;
        if (latest.SequenceEqual(result.Messages))
            return;
        latest = result.Messages;
        RenderTimeline(past.Length == 0);
    }

    /// <summary>
    /// Line breaks become spaces so the preview stays on one line; the remove button follows the
    /// pin right even when the bar itself is hidden.
    /// </summary>
    private void RenderPinned(PinnedMessage? message, bool mayPin)
    {
        pinnedMessage = message;
        canPin = mayPin;
        PinBar.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        RemovePin.Visibility = mayPin ? Visibility.Visible : Visibility.Collapsed;
        PinPreview.Text = message?.Text.Replace('\r', ' ').Replace('\n', ' ') ?? "";
    }

    /// <summary>
    /// A pinned message that is loaded in the timeline is scrolled into view; otherwise its text
    /// opens in a modal read-only window.
    /// </summary>
    private void OpenPinnedClick(object sender, RoutedEventArgs e)
    {
        if (pinnedMessage is not { } pin)
            return;
        var visible = Timeline.Items.Cast<ChatMessage>()
            .FirstOrDefault(message => message.Id == pin.Id);
        if (visible is not null)
        {
            Timeline.ScrollIntoView(visible);
            return;
        }
        var window = new Window
        {
            Owner = this,
            Title = "Закреплённое сообщение",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 440,
            Height = 300,
            MinWidth = 260,
            MinHeight = 160,
            ShowInTaskbar = false,
            Content = new TextBox
            {
                Text = pin.Text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(12),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = (Brush)FindResource("Surface"),
                Foreground = (Brush)FindResource("Ink")
            }
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Older pages come first; where the newest page overlaps them, the copy from past is kept.
    /// </summary>
    private void RenderTimeline(bool scrollToEnd)
    {
        var visible = past.Concat(latest).DistinctBy(row => row.Id).ToArray();
        Timeline.ItemsSource = visible;
        if (scrollToEnd && visible.LastOrDefault() is { } newest)
            Timeline.ScrollIntoView(newest);
        Earlier.Visibility = hasEarlier ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the oldest shown message as the cursor, prepends the returned page and scrolls to its
    /// first message. The button stays disabled during the request so one click cannot load twice.
    /// </summary>
    private async void LoadEarlier(object sender, RoutedEventArgs e)
    {
        var active = connection;
        var owner = selectedOwner;
        var oldest = past.FirstOrDefault() ?? latest.FirstOrDefault();
        if (active is null || owner is null || oldest is null)
            return;
        Earlier.IsEnabled = false;
        try
        {
            var result = await active.MessagesAsync(owner, oldest.Id);
            if (!ReferenceEquals(active, connection) || owner != selectedOwner)
                return;
            past = [.. result.Messages, .. past];
            hasEarlier = result.HasEarlier;
            RenderTimeline(false);
            if (result.Messages.FirstOrDefault() is { } fresh)
                Timeline.ScrollIntoView(fresh);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection) && owner == selectedOwner)
                HandleFailure(error);
        }
        finally { Earlier.IsEnabled = true; }
    }

    private void ComposerChanged(object sender, TextChangedEventArgs e) => UpdateComposer();
    private async void SendClick(object sender, RoutedEventArgs e) => await SendAsync();

    /// <summary>
    /// Only a plain Enter sends; with any modifier, such as Shift+Enter, the key is left to the
    /// text box.
    /// </summary>
    private async void ComposerKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter
                || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
            return;
        e.Handled = true;
        await SendAsync();
    }

    /// <summary>
    /// A staged file takes precedence over text. When an earlier attempt failed and owner, text and
    /// reply target are unchanged, the same identifier is sent again; any change creates a new one.
    /// </summary>
    private async Task SendAsync()
    {
        if (fileDraft is not null)
        {
            await SendAttachmentAsync();
            return;
        }
        var active = connection;
        var owner = selectedOwner;
        var text = Composer.Text;
        var replyTo = replyDraft?.Id;
        if (!online || sending || active is null || owner is null
                || SelectedChat?.CanSend == false || string.IsNullOrWhiteSpace(text))
            return;
        var draft = retry is not null && retry.Owner == owner
            && retry.Text == text && retry.ReplyTo == replyTo
            ? retry
            : new PendingMessage(owner, text, Guid.NewGuid().ToString("N"), replyTo);
        retry = draft;
        sending = true;
        UpdateComposer();
        try
        {
            await active.SendAsync(owner, text, draft.Id, replyTo);
            if (!ReferenceEquals(active, connection))
                return;
            // retry is cleared only after success, so a failed send keeps it for the next attempt.
            retry = null;
            // The composer is cleared only if the user stayed in the chat and the text is
            // unchanged, and the reply only if it still targets the same message.
            if (selectedOwner == owner && Composer.Text == text)
            {
                Composer.Clear();
                if (replyDraft?.Id == replyTo)
                    ClearDraft();
            }
            await RefreshAsync(true);
        }
        catch (Exception error) when (IsLinkFailure(error))
        {
            if (ReferenceEquals(active, connection))
                HandleFailure(error);
        }
        finally
        {
            sending = false;
            UpdateComposer();
        }
    }

    /// <summary>
    /// Send is null during InitializeComponent. Composing means a chat is open and not known to be
    /// read-only; Send needs online, no send running, and either a staged file with no transfer or
    /// non-blank text.
    /// </summary>
    private void UpdateComposer()
    {
        if (Send is null)
            return;
        var composing = selectedOwner is not null && SelectedChat is not { CanSend: false };
        ComposeRow.Visibility = composing ? Visibility.Visible : Visibility.Collapsed;
        ReadOnlyNotice.Visibility = selectedOwner is not null && !composing
            ? Visibility.Visible : Visibility.Collapsed;
        Attach.Visibility = SelectedChat is { CanAttach: true } && connection?.ChatExtras == true
            ? Visibility.Visible : Visibility.Collapsed;
        Attach.IsEnabled = online && !transferring;
        Send.IsEnabled = online && !sending && composing
            && Composer is not null && (fileDraft is not null
                ? !transferring : !string.IsNullOrWhiteSpace(Composer.Text));
    }

    /// <summary>
    /// An expired link is released. Online stays true only for a non-expired LinkException; every
    /// other error sets offline, which disables sending until a later successful refresh.
    /// </summary>
    private void HandleFailure(Exception error)
    {
        if (error is LinkException { Expired: true })
            ReleaseConnection();
        SetStatus(Friendly(error), error is LinkException { Expired: false });
    }

    /// <summary>
    /// The exceptions treated as link problems; handlers catch only these and let others propagate.
    /// </summary>
    private static bool IsLinkFailure(Exception error) => error is LinkException
        or HttpRequestException or WebSocketException or OperationCanceledException
        or TimeoutException or JsonException or ObjectDisposedException;

    /// <summary>
    /// LinkException and FormatException messages are shown as they are; anything else gets a
    /// generic text.
    /// </summary>
    private static string Friendly(Exception error) => error is LinkException or FormatException
        ? error.Message
        : error is TimeoutException
            ? "Время ожидания истекло. Обновите QR-код или повторите запрос."
            : "Связь с телефоном прервалась. Проверьте подключение к интернету.";

    private void SetStatus(string message, bool connected)
    {
        online = connected;
        StatusText.Text = message;
        StatusMark.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                connected ? "ConnectionGreen" : "Muted");
        UpdateComposer();
    }

    /// <summary>
    /// keys and colors are parallel arrays of seven entries matched by index; replacing the window
    /// resources updates every element bound by resource reference.
    /// </summary>
    private void ToggleTheme(object sender, RoutedEventArgs e)
    {
        dark = !dark;
        var colors = dark
            ? new[] { "#FAF3F4", "#C3B5BC", "#29262C", "#201E24", "#434047", "#472C36", "#62343F" }
            : new[] { "#22232B", "#6C626B", "#FFFCFB", "#F5F2F1", "#E6DEDE", "#FBE7E8", "#F3CCD2" };
        string[] keys = ["Ink", "Muted", "Surface", "Workspace", "BorderLine", "SoftBrand", "Outgoing"];
        for (var i = 0; i < keys.Length; i++)
            Resources[keys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
        Theme.Content = dark ? "Светлая тема" : "Тёмная тема";
    }

    /// <summary>
    /// Id is generated once per message and kept across retries.
    /// </summary>
    private sealed record PendingMessage(string Owner, string Text, string Id, string? ReplyTo);
    /// <summary>
    /// StageFile sets Path and leaves Pixels null; pasting sets Pixels and leaves Path null.
    /// </summary>
    private sealed record FileDraft(string Name, string Kind, string? Path, byte[]? Pixels);
}
