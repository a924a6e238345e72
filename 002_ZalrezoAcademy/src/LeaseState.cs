namespace Zalrezo.Academy;

/// <summary>
/// Entitlement state of the Academy surface for an org.
/// </summary>
public enum LeaseState
{
    /// <summary>No entitled edition on the org.</summary>
    Inactive = 0,
    /// <summary>Edition bundle present and current.</summary>
    Active = 1,
    /// <summary>Still serving the org inside the offline grace window after a failed refresh.</summary>
    Grace = 2,
    /// <summary>Licensed but with no seats left.</summary>
    SeatsExhausted = 3,
}
