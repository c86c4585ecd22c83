namespace AlnoLio;

/// <summary>The saved logins of one site, as the passwords window lists them.</summary>
public record Site(string Origin, List<Login> Logins);
