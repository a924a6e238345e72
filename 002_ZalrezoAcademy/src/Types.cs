namespace Zalrezo.Academy;

/// <summary>
/// Datenmodell des Academy-Servers. Alle Typen bilden das JSON-Schema der API ab
/// (siehe Academy.md §5.8, AcademyApiController.cs und PlatformModels.cs) und nutzen
/// die App-weiten JSON-Optionen (PascalCase, <c>Version</c> kollisionsfrei).
/// </summary>
public static class AccountRoles
{
    /// <summary>
    /// These strings are wire values compared against server data, so changing one breaks matching
    /// with the server.
    /// </summary>
    public const string Student = "student";
    public const string Teacher = "teacher";
    public const string OrgAdmin = "org_admin";
    public const string PlatformAdmin = "platform_admin";
}

public static class AssignmentStatuses
{
    /// <summary>
    /// Wire values of the assignment status. Teaching describes a teacher's view, not a student's
    /// progress.
    /// </summary>
    public const string Open = "open";
    public const string InProgress = "in_progress";
    public const string Submitted = "submitted";
    public const string Graded = "graded";
    /// <summary>Lehrkraftstatus einer Aufgabe, die sie im Unterricht begleitet.</summary>
    public const string Teaching = "teaching";
}

public static class LeaseEndReasons
{
    /// <summary>
    /// Reasons reported by the server. Client-detected reasons live separately in
    /// LeaseClientEndReasons.
    /// </summary>
    public const string Expired = "expired";
    public const string Displaced = "displaced";
    public const string Released = "released";
    public const string Revoked = "revoked";
}

/// <summary>
/// Endgründe, die der Client selbst feststellt; gesondert geführt von den vom Server
/// gemeldeten <see cref="LeaseEndReasons"/>.
/// </summary>
public static class LeaseClientEndReasons
{
    /// <summary>Die Offline-Karenzzeit ist ohne erneute Verbindung abgelaufen.</summary>
    public const string GraceExpired = "grace_expired";

    /// <summary>Der Server hat die Anfrage als nicht autorisiert abgewiesen.</summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>Der Token ist ungültig (abgelaufen oder widerrufen).</summary>
    public const string TokenInvalid = "token_invalid";

    /// <summary>Das Konto ist gesperrt.</summary>
    public const string AccountDisabled = "account_disabled";
}

/// <summary>Maschinencodes der Academy-API (siehe Academy.md §5.8).</summary>
public static class AcademyErrorCodes
{
    public const string InvalidRequest = "invalid_request";
    /// <summary>
    /// The same string as LeaseClientEndReasons.Unauthorized, and AccountDisabled repeats there
    /// too. Which class applies depends on whether the server or the client determined it.
    /// </summary>
    public const string Unauthorized = "unauthorized";
    public const string InvalidCredentials = "invalid_credentials";
    public const string Forbidden = "forbidden";
    public const string AccountDisabled = "account_disabled";
    public const string NotFound = "not_found";
    public const string FileTooLarge = "file_too_large";
    public const string TooManyRequests = "too_many_requests";
    public const string ServerError = "server_error";
    public const string NoSeatAvailable = "no_seat_available";
    public const string NoQuota = "no_quota";
    public const string NoOrganisation = "no_organisation";
    public const string LeaseEnded = "lease_ended";
    /// <summary>
    /// A save sent against an outdated base version returns this code. The client surfaces it as
    /// VersionConflictException, whose ServerVersion is used for overwriting.
    /// </summary>
    public const string VersionConflict = "version_conflict";
    public const string PreconditionRequired = "precondition_required";
    public const string ReadOnly = "read_only";
    public const string ChecksumMismatch = "checksum_mismatch";
    public const string StorageQuotaExceeded = "storage_quota_exceeded";
    public const string AlreadySubmitted = "already_submitted";

    /// <summary>Abgabe einreichen, bevor der Student die Arbeit gestartet hat.</summary>
    public const string NotStarted = "not_started";

    /// <summary>Die Aufgabe hat keine Vorlage; der Client legt eine leere Arbeitskopie an.</summary>
    public const string NoTemplate = "no_template";

    /// <summary>Student ist der Aufgabe bereits mit eigener Arbeitskopie begegnet.</summary>
    public const string AlreadyStarted = "already_started";

    /// <summary>Aufgabe abschalten, obwohl schon abgegeben wurde: neu öffnen
    /// statt löschen.</summary>
    public const string HasSubmissions = "has_submissions";

    /// <summary>Client-Klassifikation, keine API-Vertragsantwort: eine 2xx-Antwort
    /// weicht vom erwarteten Schema ab (z. B. leerer Body).</summary>
    public const string InvalidResponse = "invalid_response";
}

/// <summary>
/// Members take the integers 0 to 6 in declaration order. Any stored or transmitted numeric value
/// depends on this order.
/// </summary>
public enum LeaseState
{
    Inactive,
    Licensed,
    Offline,
    GraceRunningOut,
    Ended,
    NoSeat,
    NoQuota,
}

/// <summary>Ursache einer gescheiterten lokalen Tokenprüfung (Academy §5.3).</summary>
public enum LeaseTokenError
{
    /// <summary>
    /// None is 0, so a default-initialised value means no error.
    /// </summary>
    None,
    Malformed,
    UnknownKey,
    BadSignature,
    WrongType,
    WrongDevice,
    Expired,
    NotYetValid,
}
