using System.Text.Json.Serialization;

namespace Zalrezo.Academy;

/// <summary>Informacija o sesiji i vlasniku.</summary>
public sealed record SessionInfo(string Token, DateTimeOffset ExpiresAt, AccountInfo Account);

/// <summary>Tokenski payload ugrađen u lease JWT.</summary>
public sealed record LeaseTokenPayload(
    int V, string Typ, string Kid, string Iss, long Lid, long Sub, long Org, string Prod, string Hw, long Iat, long Exp)
{
    /// <summary>Vrijeme izdavanja tokena.</summary>
    [JsonIgnore]
    public DateTimeOffset IssuedAt => DateTimeOffset.FromUnixTimeSeconds(Iat);

    /// <summary>Token-specifičan rok isteka.</summary>
    [JsonIgnore]
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(Exp);
}
