using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AlnoLio;

// The account and the online services that several parts share. No WPF type here, so the tests can link it;
// the sign-in and upgrade windows are in MainWindow.SignIn.cs.
public partial class MainWindow
{
    // The services' addresses, as the code names them (sync already uses AccountApi + "/sync").
    const string AccountApi = "https://accounts.example/api/browser/account";
    const string CallsApi = "https://api.calls.example/api/browser/calls";
    const string ChatsApi = "https://api.chatservice.example/api/browser/chats";

    // One client per service, shared by every window; Http is the general one (AI helper, captions, account).
    static readonly HttpClient Http = new();
    static readonly HttpClient CallsHttp = new();
    static readonly HttpClient ChatsHttp = new();

    /// <summary>Where the sign-in token is kept, DPAPI-protected.</summary>
    static string AccountFile => Path.Combine(Profile.DataDir, "account.dat");

    /// <summary>The account as the service last described it; null when signed out or not yet asked.</summary>
    static Account? _account;

    /// <summary>The saved sign-in token, or null when signed out.</summary>
    static string? AccountToken() => Protected.Read(AccountFile)?.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>Asks the account service what this account has (plan, VPN countries, AI).</summary>
    static async Task RefreshAccountAsync()
    {
        if (AccountToken() is null) { _account = null; return; }
        try { _account = (await CallAccount("/me", null)).Deserialize<Account>(); }
        catch (Exception) { }   // offline: keep what we knew, so a paid VPN list doesn't vanish mid-run
    }

    /// <summary>A call to the account service. The token: null (the default) sends the saved one,
    /// "" sends none (checking a sign-in code), anything else is sent as it is.</summary>
    static Task<JsonElement> CallAccount(string path, object? body, string? token = null) =>
        CallJsonAsync(Http, AccountApi + path, body, token ?? AccountToken());

    /// <summary>A call to the calls service with the saved token. With <paramref name="account"/> the call
    /// only makes sense for a signed-in account (a call link, a new call code), so it asks for sign-in first.</summary>
    static async Task<JsonElement> CallsCall(string path, object? body = null, bool account = false)
    {
        string? token = AccountToken();
        if (account && token is null)
            throw new InvalidOperationException("Please sign in first: ⚙ menu → Sign in to Bothy / Upgrade.");
        return await CallJsonAsync(CallsHttp, CallsApi + path, body, token);
    }

    // GET without a body, POST JSON with one. A failed reply's "error" text becomes the exception's message,
    // because callers show ex.Message as it is.
    static async Task<JsonElement> CallJsonAsync(HttpClient http, string url, object? body, string? token)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, url);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await http.SendAsync(req);
        string text = await res.Content.ReadAsStringAsync();
        JsonElement json = default;
        try { using var doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text); json = doc.RootElement.Clone(); }
        catch (JsonException) when (!res.IsSuccessStatusCode) { }
        catch (JsonException) { throw new InvalidOperationException("The reply couldn't be read. Please try again."); }
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(Str(json, "error") is { Length: > 0 } err ? err : $"Error {(int)res.StatusCode}");
        return json;
    }

    /// <summary>The string property <paramref name="name"/>; "" when it is missing or not a string,
    /// or <paramref name="e"/> is not an object.</summary>
    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";

    /// <summary>True only when <paramref name="e"/> is an object whose property <paramref name="name"/> is true.</summary>
    static bool Flag(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
