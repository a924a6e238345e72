namespace Zalrezo.Academy;

/// <summary>Aktivna licenca za ovu mašinu.</summary>
public sealed record LeaseInfo(
    long Id,
    string Token,
    DateTimeOffset TokenExpiresAt,
    int HeartbeatSeconds,
    int TimeoutSeconds,
    int OfflineGraceSeconds);

/// <summary>Quota informacije za proizvod.</summary>
public sealed record QuotaInfo(
    long Id,
    string Product,
    int Seats,
    int InUse,
    DateTimeOffset? ValidUntil);

/// <summary>Lease response od API-ja.</summary>
public sealed record LeaseResponse(LeaseInfo Lease, QuotaInfo Quota, DateTimeOffset ServerTime)
{
    /// <summary>True kada je lease kreiran sada (nije već postojao).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsNew { get; init; }
}
