namespace AlnoLio;

using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

public partial class MainWindow : Window
{
    // ---- Chat backup ----

    /// Tells the page the backup state, and the amount on the server if any.
    private async void PushBackupInfo()
    {
        var bk = Chats().Backup;
        object? server = null;
        // Any failure here, being offline included, leaves server null, so the page still gets the
        // local state.
        try
        {
            var r = await ChatsCall("/backup");
            if (!r.TryGetProperty("none", out _))
            {
                // The server gives "at" in Unix milliseconds; it is shown in this computer's time
                // zone.
                var at = DateTimeOffset.FromUnixTimeMilliseconds(r.GetProperty("at").GetInt64())
                    .LocalDateTime;
                server = new { at, size = r.GetProperty("size").GetInt64() };
            }
        }
        catch { }
        // Nothing is posted while the chats view or its core isn't there yet.
        _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
            { type = "backup", on = bk.On, days = Chats().KeepDays,
              last = bk.Last, status = bk.Status, server, locked = Vault.HasVaultPassword }));
    }

    private async Task OnChatBackupMessageAsync(JsonElement m)
    {
        var bk = Chats().Backup;
        switch (Str(m, "t"))
        {
            case "backup-get":
                PushBackupInfo();
                break;
            case "keep-for":
                {
                    // A missing or non-numeric "days" counts as 0; a number that isn't a whole
                    // 32-bit value makes GetInt32 throw.
                    var days = m.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
                    // Only 30, 90 and 365 are kept; any other value, 60 say, is stored as 0.
                    Chats().KeepDays = days is 30 or 90 or 365 ? days : 0;
                    SaveChats();
                    // Saved before pruning, then the page is refreshed with what is left.
                    PruneChats(Chats().KeepDays);
                    PushChats();
                    break;
                }
            // This guarded case has to come before the plain "backup-on" below, which takes every
            // other value and so means off.
            case "backup-on" when Flag(m, "on"):
                // The backup is locked with the vault passphrase, so ask for
                // that first.
                if (!Vault.HasVaultPassword)
                {
                    var owner = PhoneOwner();
                    MessageBox.Show(owner,
                        "Your chat backup is locked with your vault passphrase, so nobody else - " +
                        "not even CyvaVo - can read it.\n\nChoose your passphrase next. You'll " +
                        "also get a recovery code to write down.", "Chat backup");
                    SetVaultPassword(owner, null);
                    // Backing out of choosing a passphrase leaves backups off, and the page is
                    // told so.
                    if (!Vault.HasVaultPassword) { PushBackupInfo(); break; }
                }
                bk.On = true; SaveChats(); await BackUpChatsAsync(true); break;
            case "backup-on":
                bk.On = false; SaveChats(); PushBackupInfo(); break;
            case "backup-now":
                await BackUpChatsAsync(true); break;
            case "backup-restore":
                await RestoreChatsAsync(); break;
            case "backup-delete":
                try
                {
                    // Local state is cleared only once the server call succeeds; on failure the
                    // error is shown and the backup settings stay as they were.
                    await ChatsCall("/backup/delete", new { });
                    bk.On = false; bk.Last = null; SaveChats();
                    PushChatsNote("Your chat backup has been deleted from CyvaVo, and backups are off. " +
                                  "Your chats on this computer are still here.");
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                // Runs either way, so the page matches what happened.
                PushBackupInfo();
                break;
        }
    }

    // ---- Files, photos and voice notes in chats ---------------------------
    //
    // Original bytes only. They're locked on this computer with a key of
    // their own before they leave it, and kept here the same way, so what
    // the server holds is unreadable.

    private static string MimeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif",
        ".webp" => "image/webp", ".bmp" => "image/bmp", ".pdf" => "application/pdf",
        ".txt" => "text/plain", ".wav" => "audio/wav", ".mp3" => "audio/mpeg",
        ".mp4" => "video/mp4", _ => "application/octet-stream"
    };

    /// <summary>
    /// The image types MimeFor gives; these are sent as photos rather than as files.
    /// </summary>
    private static bool IsPhoto(string mime) => mime is "image/jpeg" or "image/png"
        or "image/gif" or "image/webp" or "image/bmp";

    /// The type a kept file is handed to the page as: one of those MimeFor gives.
    private static string ServedMime(string mime) => mime is "image/jpeg" or "image/png"
        or "image/gif" or "image/webp" or "image/bmp" or "application/pdf" or "text/plain"
        or "audio/wav" or "audio/mpeg" or "video/mp4"
        ? mime : "application/octet-stream";

    /// Locks the bytes here and uploads them in pieces.
    private async Task<(string, string, string)> UploadLockedAsync(byte[] plain)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        // Layout is the ciphertext, then the 16-byte tag, so 1,000 plain bytes lock to 1,016.
        var locked = new byte[plain.Length + 16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(iv, plain, locked.AsSpan(0, plain.Length), locked.AsSpan(plain.Length));

        // The server says how big each piece may be; without that, pieces are 8 << 20 = 8,388,608
        // bytes.
        var start = await ChatsCall("/blob/start", new { n = locked.Length });
        var id = Str(start, "id");
        var piece = start.TryGetProperty("piece", out var p) ? p.GetInt32() : 8 << 20;
        // With 8 MiB pieces, 20 MiB of locked bytes go up at 0, 8 MiB and 16 MiB, the last piece 4
        // MiB long.
        for (var at = 0; at < locked.Length; at += piece)
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, $"{ChatsApi}/blob/{id}?at={at}");
            req.Content = new ByteArrayContent(locked, at, Math.Min(piece, locked.Length - at));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountToken());
            using var r = await BlobHttp.SendAsync(req);
            // One failed piece ends the upload; it throws, so the blob is never marked done and
            // the message shows as failed.
            if (!r.IsSuccessStatusCode) throw new InvalidOperationException("The upload stopped. Please try again.");
        }
        // Marked done only after every piece went through.
        await ChatsCall("/blob/" + id + "/done", new { });
        var keyB64 = Convert.ToBase64String(key);
        // The raw key is wiped once its Base64 copy is made; only that copy goes back.
        CryptographicOperations.ZeroMemory(key);
        return (id, keyB64, Convert.ToBase64String(iv));
    }

    /// <summary>
    /// The message shows straight away as "sending" and turns "failed" if the size check, upload or
    /// send throws.
    /// </summary>
    private async Task SendFileAsync(ChatConv c, string name, byte[] plain, string kind,
        string words = "", int seconds = 0, string caption = "", int fw = 0)
    {
        // A photo you attach is shown as one, not as a file.
        if (kind == "file" && IsPhoto(MimeFor(name))) kind = "photo";
        var msg = new ChatMsg { Id = "local-" + Guid.NewGuid().ToString("N"), Mine = true,
            At = DateTime.Now,
            Tick = "sending",
            Text = kind == "voice" ? "🎤 Voice note" : kind == "photo" ? "📷 Photo" : "📄 " + name,
            Media = new ChatMedia { Kind = kind, Name = name, Mime = MimeFor(name), Size = plain.Length,
                Words = words, Seconds = seconds, Caption = caption }, Fw = fw };
        if (caption.Length > 0) msg.Text += ": " + caption;
        c.Msgs.Add(msg);
        SaveChats();
        PushChats();
        try
        {
            // Checked inside the try, so an oversized file still leaves a failed message in the
            // chat with a note.
            if (plain.Length > FileMax) throw new InvalidOperationException("Files can be up to 100 MB.");
            var (id, key, iv) = await UploadLockedAsync(plain);
            // A copy kept on this computer, locked the same way, for opening and saving it.
            msg.Media.Key = key; msg.Media.Iv = iv;
            StoreLocal(msg.Id, plain, msg.Media);
            var payload = JsonSerializer.Serialize(new { t = msg.Text, fw, f = new
                { b = id, k = key, iv, n = name,
                  m = MimeFor(name), s = plain.Length, kind, w = words, sec = seconds, c = caption } });
            // The key and nonce travel in the payload so the other side can unlock the blob; the
            // blob id is also passed on its own.
            await SendPayloadAsync(c, msg, payload, kind, new[] { id });
        }
        catch (Exception ex) { msg.Tick = "failed"; LogError("Chat file: " + ex.Message); PushChatsNote(ex.Message); SaveChats(); PushChats(); }
    }

    /// Keeps a file on this computer, locked with its own key, so it keeps
    /// opening and can be saved again.
    private static void StoreLocal(string msgId, byte[] plain, ChatMedia m)
    {
        Directory.CreateDirectory(ChatMediaDir);
        var key = Convert.FromBase64String(m.Key); var iv = Convert.FromBase64String(m.Iv);
        var locked = new byte[plain.Length + 16];
        // Same key, nonce and bytes as the upload, so this file matches the uploaded blob byte for
        // byte. That is why FetchMediaAsync can write a download straight to disk, and OpenMedia
        // reads both alike.
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(iv, plain, locked.AsSpan(0, plain.Length), locked.AsSpan(plain.Length));
        File.WriteAllBytes(MediaPath(msgId), locked);
    }

    /// Where a message's file is kept, named by the message's id.
    private static string MediaPath(string msgId) => Path.Combine(ChatMediaDir,
        new string(msgId.Where(char.IsLetterOrDigit).ToArray()) + ".bin");

    /// Moves a kept file when its message gets a new id.
    private static void RenameMedia(string from, string to)
    {
        // Overwrites any file already under the new name; a failure leaves it under the old one.
        try { if (File.Exists(MediaPath(from))) File.Move(MediaPath(from), MediaPath(to), true); }
        catch { }
    }

    /// Opens the kept copy, for the viewer and for saving.
    private static byte[]? OpenMedia(ChatMsg m)
    {
        try
        {
            if (m.Media == null || !File.Exists(MediaPath(m.Id))) return null;
            var enc = File.ReadAllBytes(MediaPath(m.Id));
            // A file under 16 bytes gives a negative length and throws, as does a wrong key or a
            // changed file at Decrypt. Each is logged and gives null.
            var plain = new byte[enc.Length - 16];
            using var gcm = new AesGcm(Convert.FromBase64String(m.Media.Key), 16);
            gcm.Decrypt(Convert.FromBase64String(m.Media.Iv), enc.AsSpan(0, enc.Length - 16),
                enc.AsSpan(enc.Length - 16), plain);
            return plain;
        }
        catch (Exception ex) { LogError("Chat file couldn't be opened: " + ex.Message); return null; }
    }

    /// Gets one and saves it, locked, keeping what would otherwise be lost
    /// when it's deleted off CyvaVo.
    private async Task<ChatMedia?> FetchMediaAsync(string msgId, JsonElement f)
    {
        // A missing or non-numeric size or length counts as 0.
        var m = new ChatMedia { Kind = Str(f, "kind"), Name = Str(f, "n"), Mime = Str(f, "m"),
            Key = Str(f, "k"), Iv = Str(f, "iv"), Words = Str(f, "w"), Caption = Str(f, "c"),
            Size = f.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0,
            Seconds = f.TryGetProperty("sec", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetInt32() : 0 };
        // The blob id is escaped, as it comes from the message.
        using var req = new HttpRequestMessage(HttpMethod.Get, ChatsApi + "/blob/" + Uri.EscapeDataString(Str(f, "b")));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountToken());
        using var res = await BlobHttp.SendAsync(req);
        // Gone from the server, so the message keeps its details but has no file here.
        if (res.StatusCode == HttpStatusCode.NotFound) { m.Missing = true; return m; } // deleted from CyvaVo
        if (!res.IsSuccessStatusCode) return null;          // offline right now, so try again later
        Directory.CreateDirectory(ChatMediaDir);
        var path = MediaPath(msgId);
        // Written as downloaded, still locked; OpenMedia unlocks it with the key from the message.
        await File.WriteAllBytesAsync(path, await res.Content.ReadAsByteArrayAsync());
        return m;
    }

    /// Files are arriving. Saves the new ones for anyone who's asked to have
    /// it done automatically, for chats that don't have it switched off.
    private void MaybeAutoSave(ChatConv c, ChatMsg m)
    {
        var a = Chats().AutoSave;
        // Own files, message requests and files no longer on the server are never auto-saved.
        if (m.Media == null || m.Mine || c.Request || m.Media.Missing) return;
        // First photo: a question, once, in the bar.
        if (!a.Asked && m.Media.Kind == "photo")
        {
            // Asked is saved at once, so the question comes only once, even when no tab is there
            // to show it.
            a.Asked = true; SaveChats();
            var owner = Host ?? this;
            var tab = owner._active;
            if (tab != null) owner.ShowBar(tab, "chatsave",
                "Save photos from chats to your computer automatically?",
                new BarButton("Yes", () => { a.Photos = true; SaveChats(); SaveToFolder(c, m, true); }),
                new BarButton("Not now", () => { }),
                new BarButton("Change settings", () => ShowChatsAsync()));
            return;
        }
        // Photos, voice notes and everything else each have their own switch; OffChats turns all
        // of them off for one chat.
        if (!(m.Media.Kind switch { "photo" => a.Photos, "voice" => a.Voice, _ => a.Files }) || a.OffChats.Contains(c.Id)) return;
        SaveToFolder(c, m, true);
    }

    /// Copies a kept file, unlocked, to where it should go. Without a chosen
    /// path it goes under a per-chat sub-folder, so one chat's files stay
    /// grouped - they don't get mixed into one big pile.
    private string? SaveToFolder(ChatConv c, ChatMsg m, bool auto, string? chosenPath = null)
    {
        if (m.Media == null) return null;
        // Without a stored name, a voice note gets a .wav name and anything else a .jpg one, both
        // taken from the message's time.
        var name = ChatFileName(m.Media.Name.Length > 0 ? m.Media.Name : m.Media.Kind == "voice" ? $"Voice note {m.At:yyyy-MM-dd HH-mm}.wav" : $"Photo {m.At:yyyy-MM-dd HH-mm}.jpg");
        // Auto-save never writes risky extensions or oversized files; a manual save asks about
        // risky ones before it gets here.
        if (auto && (Risky.Contains(Path.GetExtension(name)) || m.Media.Size > FileMax)) return null;
        var bytes = OpenMedia(m);
        if (bytes == null) return null;

        string path;
        if (chosenPath != null) path = chosenPath;
        else
        {
            // The chosen folder, or the default under Downloads, then a sub-folder named after the
            // chat.
            var folder = Path.Combine(Chats().AutoSave.Folder.Length > 0
                ? Chats().AutoSave.Folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CyvaVo Chats"), ChatFileName(c.Name));
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, name);
            // Never overwrites: "a.jpg" is followed by "a (2).jpg", "a (3).jpg" and so on.
            var n = 2;
            while (File.Exists(path))
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + $" ({n++})" + Path.GetExtension(name));
        }
        // A path chosen in the dialog is written over if it exists.
        File.WriteAllBytes(path, bytes);
        // Marks the copy as coming from the internet (zone 3), so Windows treats it that way when
        // it's opened. Where the stream can't be written, off NTFS for example, this is skipped.
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://chat-files.example/\r\n"); } catch { }
        return path;
    }

    /// A name safe to use for a file.
    private static string ChatFileName(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid characters become "_" and trailing dots go, since Windows drops them:
        // "a/b?.txt." gives "a_b_.txt".
        var t = new string(s.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        // Empty after cleaning gives "file"; anything over 120 characters is cut to 120.
        return t.Length == 0 ? "file" : (t.Length > 120 ? t[..120] : t);
    }

    /// Files picked or dropped, shown back so one can be taken out before
    /// sending.
    private void Stage(List<(string Name, byte[] Bytes)> files)
    {
        if (files.Count == 0) return;
        // Each file gets a random token, and its bytes stay in _staged until it is sent or
        // cancelled.
        var list = files.Select(f =>
        { var id = Guid.NewGuid().ToString("N"); _staged[id] = (f.Name, f.Bytes); return new { id, name = f.Name, size = f.Bytes.Length, photo = IsPhoto(MimeFor(f.Name)) }; }).ToList();
        _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "staged", files = list }));
    }

    /// The words of a voice note, worked out on this computer.
    private static string Transcribe(byte[] wav)
    {
        try
        {
            // Prefers a British English recognizer, then any English one, then whichever is
            // installed first.
            var ci = System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers().Select(r => r.Culture)
                .OrderByDescending(ci => ci.Name == "en-GB").ThenByDescending(ci => ci.TwoLetterISOLanguageName == "en")
                .FirstOrDefault();
            // With no recognizer installed, the note goes without words.
            if (ci == null) return "";
            // Recognition runs synchronously here; the caller runs it through Task.Run.
            using var engine = new System.Speech.Recognition.SpeechRecognitionEngine(ci);
            engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
            using var audio = new MemoryStream(wav);
            engine.SetInputToWaveStream(audio);
            var said = new List<string>();
            // Recognize returns null once the stream ends or 2 seconds pass with no speech, which
            // ends the loop.
            while (engine.Recognize(TimeSpan.FromSeconds(2)) is { } r)
                if (!string.IsNullOrWhiteSpace(r.Text)) said.Add(r.Text);
            return string.Join(" ", said).Trim();
        }
        catch (Exception ex) { LogError("Voice note words: " + ex.Message); return ""; }
    }

    /// Shrinks a photo to a small one to stand in for it.
    private static byte[]? SmallPicture(string file)
    {
        try
        {
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(file);
            // Decoded 256 pixels wide, with the height following to keep the shape.
            img.DecodePixelWidth = 256;
            // OnLoad reads the whole file at EndInit, so it isn't held open afterwards.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.EndInit();
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// Answers the page's requests for files waiting to be sent and kept chat files.
    private void ServeChatMedia(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string name)
    {
        if (name.StartsWith("staged/"))
        {
            // A file waiting to be sent, shown as an icon or letting someone
            // preview it before it goes.
            e.Response = _staged.TryGetValue(name[7..], out var f)
                ? core.Environment.CreateWebResourceResponse(new MemoryStream(f.Bytes), 200, "OK",
                    "Content-Type: " + MimeFor(f.Name) + "\nCache-Control: no-store")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not found", "");
            return;
        }
        // Anything not staged is taken to start with "chatmedia/".
        var id = name["chatmedia/".Length..];
        // If it isn't a message, it may be a group picture, kept under the id of the message that
        // carried it.
        var msg = Chats().Convs.SelectMany(c => c.Msgs).FirstOrDefault(x => x.Id == id)
            ?? Chats().Convs.Where(c => c.PictureMsg == id).Select(c => new ChatMsg { Id = id, Media = c.Picture }).FirstOrDefault();
        var bytes = msg == null ? null : OpenMedia(msg);
        e.Response = bytes == null
            ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
            : core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                "Content-Type: " + ServedMime(msg!.Media!.Mime) +
                "\nX-Content-Type-Options: nosniff\nCache-Control: no-store");
    }
}
