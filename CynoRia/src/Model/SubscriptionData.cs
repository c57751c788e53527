using AlbeLix.Helpers;

namespace CynoRia.Model;

public sealed class SubscriptionData
{
    public int Sub { get; set; }
    public int ProductId { get; set; }
    public string? LicenseType { get; set; }
    /// <summary>
    /// TimeSpanUntilSubscriptionExpires subtracts UtcNow from this, so a negative span means the
    /// license has lapsed.
    /// </summary>
    public System.DateTime LicenseExp { get; set; }
    public System.DateTime FirstStart { get; set; }
    public System.DateTime NextRenewal { get; set; }
    public bool PendingRenewal { get; set; }
    public bool Active { get; set; }
    public long Iat { get; set; }
    /// <summary>
    /// Unix seconds; TokenExpirationDate converts it at offset zero and yields a DateTime whose
    /// Kind is Unspecified.
    /// </summary>
    public long Exp { get; set; }
    public string? Iss { get; set; }

    /// <summary>
    /// Gets the timestamp the token will expire in Unix time 64bit integer.
    /// </summary>
    public System.DateTime TokenExpirationDate => DateTimeOffset.FromUnixTimeSeconds(Exp).DateTime;

    /// <summary>
    /// Gets the time stamp in Unix time 64bit integer when the token was created.
    /// </summary>
    public System.DateTime TokenIssuedDate => DateTimeOffset.FromUnixTimeSeconds(Iat).DateTime;

    /// <summary>
    /// Gets the timespan until the license will expire.
    /// </summary>
    public TimeSpan TimeSpanUntilSubscriptionExpires => LicenseExp - DateTimeProvider.UtcNow;
}
