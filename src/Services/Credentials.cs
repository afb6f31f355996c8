namespace WindowsMonitor.Desktop.Services;

/// <summary>
/// Helpers for the two credential shapes a customer profile can carry:
/// a raw API key, or a monitor token stored with a `bearer:` prefix.
/// </summary>
public static class ApiCredential
{
    /// <summary>
    /// Matched ordinally, so case counts and "Bearer:x" is treated as an API key. Header strips the
    /// prefix: "bearer:abc" becomes "Authorization: Bearer abc".
    /// </summary>
    private const string BearerPrefix = "bearer:";

    /// <summary>Wrap a monitor token so the dashboard can tell it from an API key.</summary>
    public static string ForToken(string token)
        => string.IsNullOrEmpty(token) ? string.Empty : BearerPrefix + token;

    /// <summary>True when this credential was issued by the monitor (prefixed `bearer:`).</summary>
    public static bool IsToken(string credential) => credential.StartsWith(BearerPrefix, StringComparison.Ordinal);

    /// <summary>The header name and value to attach this credential to a request as.</summary>
    public static (string Name, string Value) Header(string credential)
        => IsToken(credential)
            ? ("Authorization", "Bearer " + credential[BearerPrefix.Length..])
            : ("X-API-Key", credential);
}
