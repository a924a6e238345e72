using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zalrezo.Academy
{
    /// <summary>
    /// A non-2xx (or contract) error from the Academy API. <see cref="IsServerError"/>
    /// distinguishes "we are down" from "you are wrong" for offline fallback logic.
    /// </summary>
    public class AcademyApiException : Exception
    {
        /// <summary>
        /// Only message is passed to the base; every other detail is optional and stays null unless
        /// the error body supplied it, so callers must null-check before use.
        /// </summary>
        public AcademyApiException(
            System.Net.HttpStatusCode httpStatus, string errorCode, string message,
            string? field = null, string? reason = null, int? serverVersion = null,
            DateTimeOffset? serverUpdatedAt = null, int? seats = null, int? inUse = null,
            long? maxBytes = null, TimeSpan? retryAfter = null) : base(message)
        {
            // Status codes above 599 also count as server errors, because IsServerError compares
            // with >= 500 only.
            HttpStatus = httpStatus;
            ErrorCode = errorCode;
            Field = field;
            Reason = reason;
            ServerVersion = serverVersion;
            ServerUpdatedAt = serverUpdatedAt;
            Seats = seats;
            InUse = inUse;
            MaxBytes = maxBytes;
            RetryAfter = retryAfter;
        }

        /// <summary>
        /// Kept as the raw enum so IsServerError can cast it to int and compare numerically.
        /// </summary>
        public System.Net.HttpStatusCode HttpStatus { get; }
        /// <summary>
        /// Compared ordinally by Is, so "Version_Conflict" does not match "version_conflict".
        /// </summary>
        public string ErrorCode { get; }
        public string? Field { get; }
        public string? Reason { get; }
        public int? ServerVersion { get; }
        public DateTimeOffset? ServerUpdatedAt { get; }
        public int? Seats { get; }
        public int? InUse { get; }
        public long? MaxBytes { get; }
        /// <summary>
        /// Null means no retry hint was given, not that retrying is immediately allowed.
        /// </summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>5xx / transport trouble — show an inconspicuous notice, use local data.</summary>
        public bool IsServerError => (int)HttpStatus >= 500;

        /// <summary>Case-sensitive match of the contract's error_code.</summary>
        public bool Is(string errorCode) => string.Equals(ErrorCode, errorCode, StringComparison.Ordinal);

        /// <summary>
        /// Formats as status number, error code, then message, for example "412 version_conflict:
        /// ...".
        /// </summary>
        public override string ToString() => $"{(int)HttpStatus} {ErrorCode}: {Message}";
    }

    /// <summary>version_conflict — carries the server's version and update time of the set.</summary>
    public sealed class VersionConflictException : AcademyApiException
    {
        /// <summary>
        /// Fixes the status to 412 and the code to "version_conflict", so Is("version_conflict")
        /// and IsServerError (false) hold for every instance.
        /// </summary>
        public VersionConflictException(
            string message, int serverVersion, DateTimeOffset? serverUpdatedAt, int? localVersion = null)
            : base(System.Net.HttpStatusCode.PreconditionFailed, "version_conflict", message,
                serverVersion: serverVersion, serverUpdatedAt: serverUpdatedAt)
        {
            // Null when the caller did not know which local version it sent; the server values
            // live on the base.
            LocalVersion = localVersion;
        }

        public int? LocalVersion { get; }
        /// <summary>
        /// The conflict constructor always passes serverVersion, so the fallback to 0 is reached
        /// only if the base property is null; this hides the nullable base member when the static
        /// type is VersionConflictException.
        /// </summary>
        public new int ServerVersion => base.ServerVersion ?? 0;
    }

    /// <summary>
    /// Transport-level failure that callers (Library, Audience view) treat as "use cached
    /// local data" — distinct from a server-sent error code.
    /// </summary>
    public sealed class AcademyOfflineException : Exception
    {
        /// <summary>
        /// Derives from Exception, not AcademyApiException, so a catch for API errors does not
        /// catch offline failures; catch this type separately to fall back to local data.
        /// </summary>
        public AcademyOfflineException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Pinned Academy license-token verification keys. Ed25519, raw 32-byte,
    /// base64 for embedding. Rows are added per <c>kid</c> and are never removed while
    /// issued tokens may still reference them.
    /// </summary>
    public static class AcademyKeys
    {
        /// <summary>Production signing key.</summary>
        public const string ProdKid = "prod-2026-11";

        /// <summary>Production public key (Ed25519, raw 32 bytes, base64).</summary>
        public const string ProdPublicKey = "lRxuBv5HnfjDnDXYFShsR6t1WRpJqR7QmBfM9hhadrI=";

        /// <summary>Development signing key.</summary>
        public const string DevKid = "dev-2026-10";

        /// <summary>Development public key (Ed25519, raw 32 bytes, base64).</summary>
        public const string DevPublicKey = "2qh6HqH8YWkaRv0EmnQVQh/gaQvTONX4T0qRauD/XI0=";

        /// <summary>All known keys, by <c>kid</c>.</summary>
        public static IReadOnlyDictionary<string, byte[]> Known { get; } =
            new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                [ProdKid] = Convert.FromBase64String(ProdPublicKey),
            };
    }

    /// <summary>Per-device registration carried by every protected call.</summary>
    public sealed record DeviceInfo(
        string Id,
        string Name);

    /// <summary>Lease timing in seconds from <c>/health</c>, never hard-coded.</summary>
    public sealed record LeaseTimings(
        int HeartbeatSeconds,
        int TimeoutSeconds,
        int OfflineGraceSeconds);

    /// <summary>The <c>/health</c> body: liveness plus lease timing.</summary>
    public sealed record AcademyStatus(
        bool Ok,
        int Api,
        DateTimeOffset ServerTime,
        LeaseTimings Lease);

    /// <summary>The organisation an account belongs to (<c>/api/account</c>, <c>/api/login</c>).</summary>
    public sealed record OrganisationInfo(
        long Id,
        string Name,
        OrganisationLogo? Logo = null,
        string? Color = null);

    /// <summary>
    /// Organisation logo pointer: served by the API (auth-free GET), file-change
    /// driven — the client caches by <see cref="Version"/>. Both URLs may be null while the
    /// fallback applies to either theme.
    /// </summary>
    public sealed record OrganisationLogo(
        string? Url,
        string? DarkUrl,
        string Version,
        string? AppUrl = null);

    /// <summary>
    /// An organisation logo file for the Admin console's branding form — raw PNG/JPEG bytes
    /// plus the theme it fills. The caller (the Admin console) reads the picked file and
    /// decides PNG vs JPEG; the client library only frames it as multipart with an image
    /// content type.
    /// </summary>
    public sealed record OrganisationLogoFile(byte[] Data, bool ForDarkBackground);

    /// <summary>The signed-in person's identity envelope — what <c>/api/login</c> returns and what
    /// the token carries. Display/logo identity is signed in, but not capability.</summary>
    public sealed record AccountInfo(
        long Id,
        string DisplayName,
        string Role,
        OrganisationInfo Organisation,
        string? Language = null)
    {
        /// <summary>
        /// Teacher tooling: the My sets tab, per-set PIN views, Usage — a
        /// display concern only; server authorization is independent.
        /// </summary>
        [JsonIgnore]
        public bool IsTeacherOrAdmin => Role is "teacher" or "org_admin" or "platform_admin";
    }
}
