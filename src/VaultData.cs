using System.Text.Json.Serialization;

namespace AlnoLio;

/// <summary>One saved login. Key identifies it by origin and username.</summary>
public class Login {
  public string Origin { get; set; } = "";
  public string Username { get; set; } = "";
  public string Password { get; set; } = "";
  /// <summary>
  /// Local time. The merge keeps the login with the newest value.
  /// </summary>
  public DateTime Saved { get; set; } = DateTime.Now;
  /// <summary>
  /// The separator keeps pairs apart: origin "a" with user "bc" and origin "ab" with user "c" give
  /// different keys.
  /// </summary>
  public string Key => Origin + "\x01" + Username;
  [JsonIgnore] public string Host => Origin.Replace("https://", "");
}

/// <summary>A removal, remembered with when it happened.</summary>
public class Gone {
  public string Key { get; set; } = "";
  public DateTime At { get; set; }
}

/// <summary>Everything the vault saves: logins, the sites never to ask about, contacts,
/// fill profiles and cards. The *Gone lists remember what was removed, with when.</summary>
public class VaultData {
  public List<Login> Logins { get; set; } = new();
  public List<string> NeverSites { get; set; } = new();
  public List<Gone> LoginsGone { get; set; } = new();
  public List<Gone> NeverGone { get; set; } = new();
  public List<Contact> Contacts { get; set; } = new();
  public List<Gone> ContactsGone { get; set; } = new();
  public List<FillProfile> Profiles { get; set; } = new();
  public List<Gone> ProfilesGone { get; set; } = new();
  public List<SavedCard> Cards { get; set; } = new();
  public List<Gone> CardsGone { get; set; } = new();
}

/// <summary>One key wrap: salt, nonce, tag and ciphertext.</summary>
public class Wrap {
  /// <summary>
  /// All four are base64 strings.
  /// </summary>
  public string salt { get; set; } = "";
  public string nonce { get; set; } = "";
  public string tag { get; set; } = "";
  public string ct { get; set; } = "";
}

/// <summary>The two wraps of the data key, one under the passphrase and one under the
/// recovery key, with when they were made.</summary>
public class Wraps {
  public Wrap pass { get; set; } = null!;
  public Wrap rec { get; set; } = null!;
  /// <summary>The secret question, and the key wrapped under it with its answer (none when unset).</summary>
  public string? q { get; set; }
  public Wrap? ans { get; set; }
  /// <summary>
  /// UTC, so it compares with the account's copy regardless of time zone.
  /// </summary>
  public DateTime at { get; set; } = DateTime.UtcNow;
}
