/*
 * Exercises the static Vault end to end: turning it on, locking it by reloading, and unlocking by
 * passphrase, secret answer or recovery code. It also covers rotating those secrets, Seal/Open
 * encryption, login bookkeeping with tombstones, and passphrase suggestions. FreshVault points
 * Profile.DataDir at a new temp folder before each test. Tests call Vault.Load again to drop the
 * unlocked state and check what actually persisted on disk.
 */
using System.Security.Cryptography;
using Xunit;

namespace AlnoLio.Tests;

// Vault is app-wide static state kept in Profile.DataDir: these tests share it, so none of
// them run side by side. Each starts with the vault off in an empty folder; with the vault on
// nothing goes through DPAPI, which Linux lacks.
[CollectionDefinition("Vault", DisableParallelization = true)]
public class VaultCollection;

/// <summary>
/// xUnit makes a new instance per test, so this constructor runs before every test and Dispose
/// deletes that test's folder afterwards.
/// </summary>
public abstract class FreshVault : IDisposable
{
    protected const string Pass = "river candle orbit maple";
    /// <summary>
    /// The field initializer runs before the constructor body, so the folder already exists when
    /// DataDir is pointed at it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("bothy-vault-").FullName;

    protected FreshVault()
    {
        Profile.DataDir = _dir;
        // Set before Load so each test starts with remembering turned off.
        Vault.RememberOnThisComputer = false;
        Vault.Load();
    }

    public virtual void Dispose() => Directory.Delete(_dir, true);
}

[Collection("Vault")]
public class VaultTests : FreshVault
{
    [Fact]
    public void Turned_on_it_locks_and_only_the_passphrase_unlocks()
    {
        Vault.TurnOnVault(Pass);
        Vault.Put("https://a.example", "ann", "pw1");
        // Reads the raw file to check the password isn't stored in plain text once the vault is
        // on.
        Assert.DoesNotContain("pw1", File.ReadAllText(Path.Combine(Profile.DataDir, "vault.json")));

        // Reloading from disk is expected to leave the vault locked, with no Data and no logins
        // visible.
        Vault.Load();
        int opened = 0;
        Action count = () => opened++;   // the phone reads the contacts again on it
        Vault.Opened += count;
        Assert.True(Vault.Locked);
        Assert.Null(Vault.Data);
        Assert.Empty(Vault.For("https://a.example"));
        // A prefix of the real passphrase must fail and leave the vault locked.
        Assert.False(Vault.Unlock("river candle orbit"));
        Assert.True(Vault.Locked);
        Assert.True(Vault.Unlock(Pass));
        Assert.Equal("pw1", Vault.For("https://a.example")[0].Password);
        Assert.True(Vault.Unlock(Pass));   // asked again before showing passwords
        Vault.Opened -= count;
        // Two successful unlocks but a single Opened event: unlocking while already open is
        // expected not to raise it again.
        Assert.Equal(1, opened);
    }

    [Fact]
    public void The_secret_answer_opens_the_key_after_a_new_passphrase()
    {
        Vault.TurnOnVault(Pass);
        var key = Vault.DataKey;
        // The answer is stored with extra spaces and mixed case; the later unwrap with other
        // casing and single spaces is expected to match it.
        Vault.SetSecretQuestion("First pet?", "  Blue   Cat ");
        Assert.True(Vault.ChangePassphrase(Pass, "a whole new passphrase", out _));
        Vault.Load();
        // A wrong answer gives null; the right one must still yield the original DataKey after the
        // passphrase change.
        Assert.Null(Vault.UnwrapWithAnswer(Vault.CurrentWraps!, "blue dog"));
        Assert.Equal(key, Vault.UnwrapWithAnswer(Vault.CurrentWraps!, "BLUE cat"));
    }

    [Fact]
    public void The_recovery_code_unlocks_and_resets_the_passphrase()
    {
        var code = Vault.TurnOnVault(Pass);
        // Six groups of four characters from A–Z and 2–9, joined by hyphens.
        Assert.Matches("^([A-Z2-9]{4}-){5}[A-Z2-9]{4}$", code);
        Vault.Load();
        Assert.False(Vault.UnlockWithRecoveryCode("ABCD-EFGH"));
        // Leading space, lowercase and spaces in place of hyphens are all expected to be accepted.
        Assert.True(Vault.UnlockWithRecoveryCode(" " + code.ToLowerInvariant().Replace("-", " ")));

        Vault.ResetWithRecoveryCode(code.Replace("-", ""), "a whole new passphrase");
        Vault.Load();
        Assert.False(Vault.Unlock(Pass));
        Assert.True(Vault.Unlock("a whole new passphrase"));
        Vault.Load();
        // After the reset, the same recovery code must still unlock.
        Assert.True(Vault.UnlockWithRecoveryCode(code));
    }

    [Fact]
    public void Changing_the_passphrase_keeps_the_recovery_code()
    {
        var code = Vault.TurnOnVault(Pass);
        Assert.False(Vault.ChangePassphrase("wrong", "second passphrase", out _));
        Assert.True(Vault.ChangePassphrase(Pass, "second passphrase", out var recovery));
        // No new recovery code is handed out on a passphrase change.
        Assert.Null(recovery);

        Vault.Load();
        Assert.False(Vault.Unlock(Pass));
        Assert.True(Vault.Unlock("second passphrase"));
        Vault.Load();
        Assert.True(Vault.UnlockWithRecoveryCode(code));
    }

    [Fact]
    public void A_new_recovery_code_retires_the_old_one()
    {
        var old = Vault.TurnOnVault(Pass);
        // A wrong passphrase yields null instead of a new code.
        Assert.Null(Vault.NewRecoveryCode("wrong"));
        var code = Vault.NewRecoveryCode(Pass)!;
        Vault.Load();
        Assert.False(Vault.UnlockWithRecoveryCode(old));
        Assert.True(Vault.UnlockWithRecoveryCode(code));
    }

    [Fact]
    public void Seal_and_Open_round_trip_and_refuse_tampering()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // Ciphertext comes back as Base64, so it is decoded before being tampered with.
        var (nonce, tag, ct) = Vault.Seal(key, "hello"u8.ToArray());
        Assert.Equal("hello"u8.ToArray(), Vault.Open(key, nonce, tag, ct));

        var bad = Convert.FromBase64String(ct);
        // Flipping one bit of the ciphertext must make Open refuse it, as must a different random
        // key.
        bad[0] ^= 1;
        Assert.Null(Vault.Open(key, nonce, tag, Convert.ToBase64String(bad)));
        Assert.Null(Vault.Open(RandomNumberGenerator.GetBytes(32), nonce, tag, ct));
    }

    [Fact]
    public void Removing_and_never_leave_the_tombstones_sync_needs()
    {
        Vault.TurnOnVault(Pass);
        var changes = 0;
        Action count = () => changes++;
        Vault.Changed += count;
        Vault.Put("https://a.example", "ann", "pw1");
        Vault.Put("https://a.example", "ann", "pw2");   // same login, updated
        Vault.Put("https://a.example", "bob", "pw3");
        Assert.Equal(["ann", "bob"], Vault.AllSites().Single().Logins.Select(l => l.Username));

        var ann = Vault.For("https://a.example")[0];
        Vault.Remove("https://a.example", ann);
        Assert.Equal("pw3", Vault.All.Single().Password);
        // Removal leaves a tombstone in LoginsGone carrying the removed login's Key.
        Assert.Equal(ann.Key, Vault.Data!.LoginsGone.Single().Key);

        // A stale tombstone for the site is planted so Never can be seen clearing it.
        Vault.Data.NeverGone.Add(new Gone { Key = "https://b.example", At = DateTime.Now });
        Vault.Never("https://b.example");
        Assert.Equal(["https://b.example"], Vault.NeverSites);
        Assert.Empty(Vault.Data.NeverGone);
        Vault.Changed -= count;
        // Three Puts, one Remove and one Never give five Changed events.
        Assert.Equal(5, changes);
    }

    [Fact]
    public void Words_make_passphrases_long_enough()
    {
        var p = Vault.SuggestPassphrase();
        Assert.True(p.Length >= 12);
        Assert.Equal(5, p.Split(' ').Length);
        // Two suggestions in a row are expected to differ.
        Assert.NotEqual(p, Vault.SuggestPassphrase());
    }
}
