namespace AlnoLio;

/// <summary>The signed-in account as the account server sends it; names as in its JSON.</summary>
public class Account
{
    public string email { get; set; } = "";
    public bool live { get; set; }   // a paid plan is running
    public string planName { get; set; } = "";
    public long? renews { get; set; }   // when the paid plan renews, ms since 1970; none on the free plan
    public bool ai { get; set; }
    public bool vpn { get; set; }
    public List<VpnCountry> countries { get; set; } = new();

    public class VpnCountry
    {
        public string code { get; set; } = "";
        public bool ready { get; set; }
    }
}
