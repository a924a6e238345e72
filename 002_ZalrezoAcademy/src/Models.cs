namespace Zalrezo.Academy;

/// <summary>Live lease state plus grace/seat signal.</summary>
/// <param name="State">Coarse state.</param>
/// <param name="Reason">Machine reason for the last activation response.</param>
/// <param name="Message">Server-authored, human-readable explanation.</param>
/// <param name="LeaseId">Issued lease id (null on the Inactive floor).</param>
/// <param name="TokenExpiresAt">Offline-validity horizon for the bundle.</param>
/// <param name="GraceRemaining">Time left in the offline window when State is Grace.</param>
/// <param name="Seats">Licensed seat count; null if unknown.</param>
/// <param name="InUse">Seats currently consumed; null if unknown.</param>
public sealed record LeaseStatus(
    LeaseState State,
    string? Reason = null,
    string? Message = null,
    long? LeaseId = null,
    DateTimeOffset? TokenExpiresAt = null,
    TimeSpan? GraceRemaining = null,
    int? Seats = null,
    int? InUse = null)
{
    /// <summary>Client-local Inactive floor.</summary>
    public static LeaseStatus Inactive { get; } = new(LeaseState.Inactive);

    /// <summary>True when licensed for Academy educator use.</summary>
    public bool IsLicensed => State is LeaseState.Licensed or LeaseState.Offline or LeaseState.GraceRunningOut or LeaseState.NoSeat;
}

/// <summary>Raised after the client refreshes (or drops) its cached <see cref="LeaseStatus"/>.</summary>
public sealed class LeaseStateChangedEventArgs : EventArgs
{
    /// <summary>Status before the refresh attempt.</summary>
    public LeaseStatus Previous { get; }

    /// <summary>Status after the refresh attempt.</summary>
    public LeaseStatus Current { get; }

    /// <summary>True when the refresh changed the lease state.</summary>
    public bool StateKindChanged => Previous.State != Current.State;

    /// <summary>
    /// Both statuses are kept as given. Comparing Previous.State with Current.State ignores the
    /// other fields, so a refresh that only changes seats, message or grace time still reports
    /// StateKindChanged as false.
    /// </summary>
    public LeaseStateChangedEventArgs(LeaseStatus previous, LeaseStatus current)
    {
        // Previous and Current are only assigned and never replaced here. A listener that needs to
        // react to seat or grace changes must compare the two records itself.
        Previous = previous;
        Current = current;
    }
}
