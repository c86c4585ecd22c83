using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlnoLio;

/// <summary>The password vault. Off: the data is locked to the Windows login (DPAPI). On: it is
/// sealed with a random data key, and that key is wrapped twice - under the passphrase and
/// under the recovery code - so either opens it, here and in sync.</summary>
public static class Vault
{
    /// <summary>
    /// Derive reads this for both wrapping and unwrapping, and a Wrap does not store it. Changing
    /// it stops every existing wrap from opening.
    /// </summary>
    const int Rounds = 300_000;   // PBKDF2-SHA256: slow for a guesser, a blink for one unlock
    /// <summary>
    /// A single shared client. A request that passes 15 seconds ends in TaskCanceledException,
    /// which TimesLeakedAsync turns into -1.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    static string PlainFile => Path.Combine(Profile.DataDir, "vault.dat");          // vault off, DPAPI
    static string BoxFile => Path.Combine(Profile.DataDir, "vault.json");           // vault on: sealed data and wraps
    static string KeyFile => Path.Combine(Profile.DataDir, "vault-key.dat");        // "remember on this computer", DPAPI

    /// <summary>The open data; null while locked.</summary>
    public static VaultData? Data { get; private set; }
    /// <summary>
    /// The 32-byte AES key for the sealed file; null while locked and while the vault is off.
    /// </summary>
    public static byte[]? DataKey { get; private set; }
    public static Wraps? CurrentWraps { get; private set; }
    /// <summary>The passphrase typed this session; null when the key came from "remember".</summary>
    public static string? Passphrase { get; private set; }
    public static bool RememberOnThisComputer { get; set; }
    public static bool HasVaultPassword => CurrentWraps is not null;
    public static bool On => HasVaultPassword;
    /// <summary>
    /// Locked can only be true when the vault is on. With the vault off, Data opens from DPAPI.
    /// </summary>
    public static bool Locked => HasVaultPassword && DataKey is null;
    public static bool HasSecretQuestion => CurrentWraps?.ans is not null;
    public static event Action? Changed;
    /// <summary>Raised when an unlock opens the sealed data.</summary>
    public static event Action? Opened;

    /// <summary>
    /// Resets all state before reading. A sealed file takes precedence over the plain one. Without
    /// a remembered key the vault stays locked with Data null.
    /// </summary>
    public static void Load()
    {
        var box = File.Exists(BoxFile) ? ReadBox() : null;
        CurrentWraps = box?.wraps;
        DataKey = null;
        Passphrase = null;
        Data = null;
        if (box is null)
            Data = (Protected.Read(PlainFile) is { } json ? JsonSerializer.Deserialize<VaultData>(json) : null) ?? new();
        else if (RememberOnThisComputer && Protected.Read(KeyFile) is { } k)
            TakeKey(Convert.FromBase64String(k));
    }

    public static void Save()
    {
        // With wraps present, DataKey must be set, so this is only called while unlocked. Each
        // branch writes the new file before deleting the other one.
        Directory.CreateDirectory(Profile.DataDir);
        var json = JsonSerializer.Serialize(Data);
        if (CurrentWraps is null)
        {
            Protected.Write(PlainFile, json);
            File.Delete(BoxFile);
        }
        else
        {
            var (nonce, tag, ct) = Seal(DataKey!, Encoding.UTF8.GetBytes(json));
            File.WriteAllText(BoxFile, JsonSerializer.Serialize(new SyncBlob { wraps = CurrentWraps, nonce = nonce, tag = tag, ct = ct }));
            File.Delete(PlainFile);   // never leave a readable copy beside the sealed one
        }
        Changed?.Invoke();
    }

    public static void Remember()
    {
        // Does nothing while locked.
        if (DataKey is not null) Protected.Write(KeyFile, Convert.ToBase64String(DataKey));
    }

    public static void Forget() => File.Delete(KeyFile);

    /// <summary>True for the right passphrase, also when already unlocked (re-asked before showing passwords).</summary>
    public static bool Unlock(string passphrase)
    {
        // A wrong passphrase leaves Passphrase and the open data as they were.
        if (!TakeKey(UnwrapKey(CurrentWraps!.pass, passphrase))) return false;
        Passphrase = passphrase;
        return true;
    }

    /// <summary>
    /// The code is normalised the same way as when it was wrapped, so dashes, spaces and case don't
    /// matter.
    /// </summary>
    public static bool UnlockWithRecoveryCode(string code) => TakeKey(UnwrapKey(CurrentWraps!.rec, NormaliseCode(code)));

    public static void ResetWithRecoveryCode(string code, string newPassphrase)
    {
        // A wrong code changes nothing. The recovery, question and answer wraps are kept.
        if (UnlockWithRecoveryCode(code)) NewPass(newPassphrase);
    }

    /// <summary>A fresh key and both wraps; returns the recovery code to write down.</summary>
    public static string TurnOnVault(string passphrase)
    {
        // 32 bytes gives an AES-256 key. The code has 24 characters from a 32-symbol alphabet with
        // no I, O, 0 or 1, shown as six groups of four, e.g. "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ".
        var key = RandomNumberGenerator.GetBytes(32);
        var code = string.Join("-", RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 24).Chunk(4).Select(c => new string(c)));
        Passphrase = passphrase;
        // The new Wraps carries no secret question, so one set earlier is dropped. Its at defaults
        // to now.
        UseKey(key, new Wraps { pass = WrapKey(key, passphrase), rec = WrapKey(key, NormaliseCode(code)) });
        return code;
    }

    /// <summary>Re-wraps under the new passphrase only: the recovery code stays the same.</summary>
    public static bool ChangePassphrase(string current, string newPass, out string? recovery)
    {
        recovery = null;
        // A wrong current passphrase returns false with nothing changed.
        if (!Unlock(current)) return false;
        NewPass(newPass);
        return true;
    }

    /// <summary>A new key, so the old code opens nothing any more.</summary>
    public static string? NewRecoveryCode(string passphrase) => Unlock(passphrase) ? TurnOnVault(passphrase) : null;

    public static bool TurnOffVault(string passphrase)
    {
        if (!Unlock(passphrase)) return false;
        TurnOff();
        return true;
    }

    /// <summary>Back to the Windows login only.</summary>
    public static void TurnOff()
    {
        // Clearing the wraps first makes Save write the DPAPI file and delete the sealed one. The
        // remembered key is then deleted.
        CurrentWraps = null;
        DataKey = null;
        Passphrase = null;
        Save();
        Forget();
    }

    /// <summary>A wrap of the key under the secret question and its answer, kept with the other
    /// wraps so sync takes it to the account; a null question removes it.</summary>
    public static void SetSecretQuestion(string? question, string? answer = null)
    {
        CurrentWraps!.q = question;
        // A question needs an answer; a null question also clears the answer wrap.
        CurrentWraps.ans = question is null ? null : WrapKey(DataKey!, AnswerSecret(question, answer!));
        CurrentWraps.at = DateTime.UtcNow;   // newer than the account's copy, so the next sync sends it
        Save();
    }

    /// <summary>The data key from the secret question's wrap, or null for a wrong answer.</summary>
    public static byte[]? UnwrapWithAnswer(Wraps w, string answer) =>
        w.ans is null ? null : UnwrapKey(w.ans, AnswerSecret(w.q!, answer));

    // Case and spacing aside, so the same answer typed later opens it.
    static string AnswerSecret(string question, string answer) =>
        question + "\n" + string.Join(' ', answer.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // ---- sync takes over the lock another computer made ----

    // The passphrase typed here may not open the other computer's wraps, so it is no longer known.
    public static void AdoptFromSync(byte[]? key, Wraps? w)
    {
        Passphrase = null;
        UseKey(key, w);
    }

    public static void TakeWraps(Wraps? w)
    {
        Passphrase = null;
        // Keeps DataKey, so wraps passed in must wrap the key that is already open.
        CurrentWraps = w;
        Save();
    }

    public static void ReplaceData(VaultData d)
    {
        Data = d;
        Save();
    }

    // ---- keys ----

    public static string NormaliseCode(string code) => code.Replace(" ", "").Replace("-", "").ToUpperInvariant();

    /// <summary>The data key from a wrap, or null when the secret is wrong.</summary>
    public static byte[]? UnwrapKey(Wrap w, string secret) =>
        Open(Derive(secret, Convert.FromBase64String(w.salt)), w.nonce, w.tag, w.ct);

    public static (string nonce, string tag, string ct) Seal(byte[] key, byte[] plain)
    {
        // A fresh random 12-byte nonce on every seal means the same key never reuses one. The tag
        // is 16 bytes, and the ciphertext is as long as the plaintext.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ct = new byte[plain.Length];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, ct, tag);
        return (Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(ct));
    }

    /// <summary>The plain bytes, or null when the key doesn't fit or the text was altered.</summary>
    public static byte[]? Open(byte[] key, string nonce, string tag, string ct)
    {
        var c = Convert.FromBase64String(ct);
        var plain = new byte[c.Length];
        using var aes = new AesGcm(key, 16);
        // Only a failed decryption returns null. Malformed base64 still throws.
        try { aes.Decrypt(Convert.FromBase64String(nonce), c, Convert.FromBase64String(tag), plain); }
        catch (CryptographicException) { return null; }
        return plain;
    }

    static Wrap WrapKey(byte[] key, string secret)
    {
        // A fresh salt for each wrap, so wrapping the same secret twice gives different wraps.
        var salt = RandomNumberGenerator.GetBytes(16);
        var (nonce, tag, ct) = Seal(Derive(secret, salt), key);
        return new Wrap { salt = Convert.ToBase64String(salt), nonce = nonce, tag = tag, ct = ct };
    }

    /// <summary>
    /// The 32 bytes derived here serve directly as an AES-256 key.
    /// </summary>
    static byte[] Derive(string secret, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(secret, salt, Rounds, HashAlgorithmName.SHA256, 32);

    static SyncBlob ReadBox() => JsonSerializer.Deserialize<SyncBlob>(File.ReadAllText(BoxFile))!;

    // Opens the sealed file with a key that unwrapped; already open stays as it is.
    static bool TakeKey(byte[]? key)
    {
        // When data is already open, any key that unwrapped returns true and the open data is
        // kept; Opened fires only on the first open.
        if (key is null) return false;
        if (Data is null)
        {
            var box = ReadBox();
            Data = JsonSerializer.Deserialize<VaultData>(Open(key, box.nonce, box.tag, box.ct)!);
            DataKey = key;
            Opened?.Invoke();
        }
        return true;
    }

    static void UseKey(byte[]? key, Wraps? w)
    {
        DataKey = key;
        CurrentWraps = w;
        // The file is sealed under the new key before the remembered copy is rewritten.
        Save();
        if (RememberOnThisComputer) Remember();
    }

    static void NewPass(string passphrase)
    {
        Passphrase = passphrase;
        // The new Wraps object gets at = now because at is not copied; rec, q and ans carry over.
        CurrentWraps = new Wraps { pass = WrapKey(DataKey!, passphrase), rec = CurrentWraps!.rec, q = CurrentWraps.q, ans = CurrentWraps.ans };
        Save();
    }

    // ---- logins ----

    /// <summary>Every saved login; none while locked.</summary>
    public static IEnumerable<Login> All => Data?.Logins ?? [];

    /// <summary>
    /// Origins must match exactly, character for character.
    /// </summary>
    public static List<Login> For(string origin) => All.Where(l => l.Origin == origin).ToList();

    public static IEnumerable<Site> AllSites() =>
        All.GroupBy(l => l.Origin).OrderBy(g => g.Key).Select(g => new Site(g.Key, g.ToList()));

    public static void Put(string origin, string user, string password)
    {
        // At most one login per origin and username; saving again overwrites the password.
        var l = Data!.Logins.FirstOrDefault(x => x.Origin == origin && x.Username == user);
        if (l is null) Data.Logins.Add(l = new Login { Origin = origin, Username = user });
        l.Password = password;
        l.Saved = DateTime.Now;   // the merge keeps the newest
        Save();
    }

    public static void Remove(string origin, Login l)
    {
        // The tombstone uses the login's Key, the same origin-and-username identity the merge goes
        // by.
        Data!.Logins.RemoveAll(x => x.Origin == origin && x.Username == l.Username);
        Data.LoginsGone.Add(new Gone { Key = l.Key, At = DateTime.Now });   // so sync removes it elsewhere too
        Save();
    }

    public static IReadOnlyList<string> NeverSites => Data?.NeverSites ?? [];

    public static void Never(string origin)
    {
        // Keeps the list free of duplicates.
        if (!Data!.NeverSites.Contains(origin)) Data.NeverSites.Add(origin);
        Data.NeverGone.RemoveAll(g => g.Key == origin);   // an old tombstone would undo it at the next merge
        Save();
    }

    /// <summary>How often Have I Been Pwned has seen this password; -1 when it can't be asked.
    /// Only the first five hex digits of its SHA-1 leave this computer.</summary>
    public static async Task<int> TimesLeakedAsync(string password)
    {
        // ToHexString gives upper case, which the case-sensitive comparison with the response's
        // suffixes relies on. Of the 40 digits, the first 5 are sent and the remaining 35 are
        // matched.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        string body;
        try { body = await _http.GetStringAsync("https://api.pwnedpasswords.com/range/" + hash[..5]); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return -1; }
        // Each line reads "SUFFIX:COUNT"; Trim drops the trailing "\r". A suffix that isn't listed
        // means 0.
        foreach (var line in body.Split('\n'))
        {
            var parts = line.Trim().Split(':');
            if (parts.Length == 2 && parts[0] == hash[5..]) return int.Parse(parts[1]);
        }
        return 0;
    }

    // ---- words ----

    static readonly string[] Words = (
        "acorn amber anchor apple apron arrow attic badger bakery bamboo banjo barley basket beach beacon " +
        "beaver berry birch biscuit blanket bonnet border bottle bracken branch breeze brick bridge brook " +
        "bucket bugle bundle butter button cabin cactus camel candle canoe canyon carpet carrot castle " +
        "cedar cellar chalk cherry chess cider cinder circus clover cobble comet copper coral cotton cradle " +
        "crane crayon cricket crumpet crystal daisy dawn delta desert dolphin donkey dragon drum dune eagle " +
        "echo elbow ember engine fable falcon feather fern ferry fiddle field flint forest fossil fox frost " +
        "garden garnet ginger glacier glove goose granite gravel harbour harvest hazel heather hedge heron " +
        "hollow honey hound island ivory jacket jasmine jelly jigsaw kettle kite kitten ladder lagoon " +
        "lantern larch lemon lily linen lobster locket maple marble meadow melon meteor mitten moss muffin " +
        "nectar needle nutmeg oasis oatmeal ocean olive onion orbit orchard otter owl paddle pebble pepper " +
        "piano pickle pigeon pillow pine planet plum pocket pond poppy puffin pumpkin quarry quill rabbit " +
        "radish raven reed ribbon river robin rocket saddle saffron salmon sandal scarf shadow shell shore " +
        "silver sketch sledge slipper sparrow spindle spruce squirrel stable star stone storm stream summit " +
        "sunset swallow swan teapot thistle thunder tiger timber toffee tomato torch tortoise tower trail " +
        "trellis trout tulip tunnel turnip umbrella valley velvet village violet walnut walrus wagon wheat " +
        "whistle willow window winter wizard wombat yacht yarrow zebra").Split(' ');

    /// <summary>
    /// GetInt32 picks uniformly over the whole list.
    /// </summary>
    public static string Word() => Words[RandomNumberGenerator.GetInt32(Words.Length)];

    /// <summary>Five ordinary words: easy to keep in mind, and always past the 12-character minimum.</summary>
    public static string SuggestPassphrase() => string.Join(" ", Enumerable.Range(0, 5).Select(_ => Word()));
}
