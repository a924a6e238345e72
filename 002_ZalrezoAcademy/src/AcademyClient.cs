/*
 * Turns typed calls for sessions, license leases, projects, assignments, submissions and consent
 * into JSON or binary HTTP requests against one base URL. Each request is built by NewRequest,
 * which adds the client header, a JSON Accept header and, when allowed, the bearer token.
 * SendRawAsync then sends it and turns transport failures and error statuses into exceptions;
 * ToExceptionAsync builds the error exceptions. Successful bodies are read by ReadJsonAsync, or by
 * DownloadAsync for files, which also takes a version from the ETag and checks a SHA-256 header.
 * The session token is the only mutable state: LoginAsync sets it, LogoutAsync clears it, and
 * every request reads it when it is built.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Zalrezo.Academy;

/// <summary>
/// HTTP-Client der Academy-Plattform (Server-API v1). Sitzungs-Token liegt ausschließlich im Speicher.
/// </summary>
public sealed class AcademyClient : IDisposable
{
    /// <summary>Basis-URL des Zalrezo-Servers (Default).</summary>
    public const string DefaultBaseUrl = "https://academy.example/api/v1/";

    /// <summary>Produktname für den Lizenz-Lease.</summary>
    public const string ProductName = "Zalrezo";

    /// <summary>
    /// Shared by request bodies, responses and error bodies. Property names map to lower snake
    /// case, so ServerVersion is read from server_version. Dictionary keys are not renamed by this
    /// policy, which is why DraftBody and the consent body spell their keys out.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    // Obergrenze für das Organisations-Logo (1 MiB) – größer gemeldete Antworten werden verworfen.
    public const int MaxLogoBytes = 1024 * 1024;

    /// <summary>
    /// Used for every request; it is disposed only when _ownsHttp is set.
    /// </summary>
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    /// <summary>
    /// Always ends with a slash, so relative paths are appended to the base path instead of
    /// replacing its last segment.
    /// </summary>
    private readonly Uri _baseUrl;
    private readonly string _clientHeader;
    /// <summary>
    /// Accessed only through SessionToken, whose volatile read and write make a token set on one
    /// thread visible to requests built on another.
    /// </summary>
    private string? _sessionToken;

    /// <summary>
    /// Creates its own client with a 15-second timeout and owns it, so Dispose also disposes that
    /// client.
    /// </summary>
    public AcademyClient(string baseUrl, string clientVersion)
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, baseUrl, clientVersion, ownsHttpClient: true)
    {
    }

    /// <param name="http">Zu verwendender HttpClient – ohne <paramref name="ownsHttpClient"/> wird er nicht entsorgt.</param>
    public AcademyClient(HttpClient http, string baseUrl, string clientVersion, bool ownsHttpClient = false)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _ownsHttp = ownsHttpClient;
        // Without the added slash, a base ending in /api/v1 combined with "status" would resolve
        // to /api/status. A relative baseUrl throws UriFormatException here.
        _baseUrl = new Uri(baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl : baseUrl + "/",
                           UriKind.Absolute);
        // NewRequest sends this value as the X-Client header on every request. It is clientVersion
        // after a fixed prefix and a slash.
        _clientHeader = $"Zalrezo/{clientVersion}";
    }

    public Uri BaseUrl => _baseUrl;

    /// <summary>Sitzungs-Token (Bearer).</summary>
    public string? SessionToken
    {
        // Set by LoginAsync and cleared by LogoutAsync; callers may also set it directly to
        // restore a session.
        get => Volatile.Read(ref _sessionToken);
        set => Volatile.Write(ref _sessionToken, value);
    }

    /// <summary>
    /// An empty string counts as no session, matching NewRequest, which sends no bearer header for
    /// an empty token.
    /// </summary>
    public bool HasSession => !string.IsNullOrEmpty(SessionToken);

    public void Dispose()
    {
        // A HttpClient passed in by the caller stays usable after this object is disposed.
        if (_ownsHttp)
            _http.Dispose();
    }

    // -------------------------------------------------------------- Organisations-Logo

    /// <summary>
    /// Lädt das Organisations-Logo ohne Sitzungs-Token: auf der Hauptfarbe das App-Bild, sonst das dunkle
    /// (transparente) Bild, ohne beide das helle. Von der Logo-Adresse werden nur Pfad und Query übernommen;
    /// Schema und Host kommen aus <see cref="BaseUrl"/>.
    /// 404 (kein Logo zugeordnet) → <c>null</c>. Jede Antwort über <see cref="MaxLogoBytes"/> oder ohne
    /// erkannte Bildsignatur wird verworfen.
    /// </summary>
    public async Task<OrganisationLogoFile?> GetOrganisationLogoAsync(
        OrganisationLogo logo, bool aufHauptfarbe = false, CancellationToken ct = default)
    {
        if (logo is null) throw new ArgumentNullException(nameof(logo));
        // The app image is used only when it was asked for and exists. For example, if
        // aufHauptfarbe is true but AppUrl is empty and DarkUrl is set, the dark image is chosen.
        bool app = aufHauptfarbe && !string.IsNullOrEmpty(logo.AppUrl);
        // The dark flag is true for both the app image and the dark image. It is false only when
        // the plain Url is used as the fallback.
        bool dunkel = app || !string.IsNullOrEmpty(logo.DarkUrl);
        string? raw = app
            ? logo.AppUrl
            : (!string.IsNullOrEmpty(logo.DarkUrl) ? logo.DarkUrl : logo.Url);
        // A missing or non-absolute address yields null instead of an exception.
        if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var abs)) return null;
        // Nur Pfad und Query der Logo-Adresse übernehmen; Schema und Host kommen aus BaseUrl –
        // eine Fremdadresse (anderer Host) wird nie abgerufen.
        var uri = new Uri(new Uri(_baseUrl.GetLeftPart(UriPartial.Authority)), abs.PathAndQuery);
        // auth is false, so the session token is never sent with a logo request.
        using var req = NewRequest(HttpMethod.Get, uri.AbsoluteUri, null, auth: false);
        // Clearing replaces the JSON Accept header that NewRequest added by default.
        req.Headers.Accept.Clear();
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));
        try
        {
            // Error statuses arrive as exceptions; only 404 is caught below, and offline errors
            // and other statuses reach the caller.
            using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
            // The declared length is checked before the bytes are copied. When the header is
            // missing, the check on the array that was read below still applies.
            if (resp.Content.Headers.ContentLength is > MaxLogoBytes) return null;
            var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Both tests must pass: data over 1 MiB, or in a format such as GIF or SVG, gives
            // null.
            return data.Length <= MaxLogoBytes && IstBild(data) ? new OrganisationLogoFile(data, dunkel) : null;
        }
        catch (AcademyApiException apiEx) when (apiEx.HttpStatus == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>
    /// Bildart über die Datei-Signatur (PNG-/JPEG-/WEBP-Magic) – zugelassen sind nur diese drei Rasterformate.
    /// </summary>
    internal static bool IstBild(byte[] d)
        => (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                          && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A)    // PNG
        || (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)                    // JPEG
        || (d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46
                          && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50); // WEBP

    // -------------------------------------------------------------- Sitzung

    public Task<AcademyStatus?> GetStatusAsync(CancellationToken ct = default)
        => SendJsonAsync<AcademyStatus>(HttpMethod.Get, "status", content: null, ct);

    /// <summary>
    /// auth is false, so an old token is not sent along with the login request.
    /// </summary>
    public async Task<SessionInfo> LoginAsync(string login, string password, DeviceInfo device,
        CancellationToken ct = default)
    {
        // These anonymous property names are already lowercase, so the naming policy leaves them
        // as they are.
        var body = new { login, password, device = new { id = device.Id, name = device.Name } };
        var info = await SendJsonAsync<SessionInfo>(HttpMethod.Post, "session",
            JsonContent.Create(body, options: Json), ct, auth: false).ConfigureAwait(false);
        // Stored only after the response has parsed; a failed login throws before this and keeps
        // the previous token.
        SessionToken = info.Token;
        return info;
    }

    /// <summary>
    /// With an expired token, a 401 without an error code in its body becomes kind "unauthorized"
    /// in ToExceptionAsync.
    /// </summary>
    public Task<SessionInfo> GetSessionAsync(CancellationToken ct = default)
        => SendJsonAsync<SessionInfo>(HttpMethod.Get, "session", content: null, ct);

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // A failing or offline server call still reaches the finally block.
            await SendNoContentAsync(HttpMethod.Delete, "session", content: null, ct).ConfigureAwait(false);
        }
        finally
        {
            // The local session ends even if the server could not be told.
            SessionToken = null;
        }
    }

    // -------------------------------------------------------------- Lizenz-Lease

    public async Task<LeaseResponse> AcquireLeaseAsync(DeviceInfo device, CancellationToken ct = default)
    {
        // Each lease is requested for the fixed ProductName together with this device.
        var body = new { product = ProductName, device = new { id = device.Id, name = device.Name } };
        // Uses the raw response instead of SendJsonAsync, because the status code is needed after
        // the body is read.
        using var resp = await SendAsync(HttpMethod.Post, "lease",
            JsonContent.Create(body, options: Json), ct).ConfigureAwait(false);
        var lease = await ReadJsonAsync<LeaseResponse>(resp, ct).ConfigureAwait(false);
        // IsNew is true only for 201 Created; any other success status, such as 200, marks an
        // existing lease.
        return lease with { IsNew = resp.StatusCode == HttpStatusCode.Created };
    }

    public Task<LeaseResponse> HeartbeatAsync(long leaseId, CancellationToken ct = default)
        => SendJsonAsync<LeaseResponse>(HttpMethod.Post, $"lease/{leaseId}/heartbeat", content: null, ct);

    public Task ReleaseLeaseAsync(long leaseId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"lease/{leaseId}", content: null, ct);

    // -------------------------------------------------------------- eigene Ergebnisse

    public async Task<ProjectList> ListProjectsAsync(CancellationToken ct = default)
        => await SendJsonAsync<ProjectList>(HttpMethod.Get, "projects", content: null, ct).ConfigureAwait(false);

    /// <summary>
    /// For a name such as "Mein Projekt" and assignmentId 7, the path becomes
    /// projects?name=Mein%20Projekt&amp;assignment_id=7.
    /// </summary>
    public Task<ProjectInfo> CreateProjectAsync(string name, byte[] data, long? assignmentId = null,
        CancellationToken ct = default)
    {
        var path = "projects?name=" + Uri.EscapeDataString(name);
        if (assignmentId is not null)
            path += "&assignment_id=" + assignmentId.Value.ToString(CultureInfo.InvariantCulture);
        // The data is sent as a raw octet body, and the metadata goes in the query string.
        return SendJsonAsync<ProjectInfo>(HttpMethod.Post, path, Octet(data), ct);
    }

    public Task<ProjectInfo> GetProjectAsync(long projectId, CancellationToken ct = default)
        => SendJsonAsync<ProjectInfo>(HttpMethod.Get, $"projects/{projectId}", content: null, ct);

    /// <summary>
    /// The result carries the bytes, the version from the ETag (0 if none) and the server checksum,
    /// if one was sent.
    /// </summary>
    public Task<ProjectContent> DownloadProjectAsync(long projectId, CancellationToken ct = default)
        => DownloadAsync($"projects/{projectId}/content", ct);

    /// <summary>Speichert den neuen Stand; <paramref name="baseVersion"/> ist die zuletzt gelesene Version.</summary>
    public async Task<ProjectInfo> SaveProjectAsync(long projectId, byte[] data, int baseVersion,
        CancellationToken ct = default)
    {
        // The version sent in If-Match lets the server reject the save if another save came in
        // after baseVersion was read.
        using var req = NewRequest(HttpMethod.Put, $"projects/{projectId}/content", Octet(data));
        // Quote turns 5 into the entity tag "5", including the quotes, which EntityTagHeaderValue
        // requires.
        req.Headers.IfMatch.Add(new EntityTagHeaderValue(Quote(baseVersion)));
        // Lets the server check that the uploaded bytes arrived intact.
        req.Headers.TryAddWithoutValidation("X-Content-SHA256", Sha256Hex(data));
        // ToExceptionAsync builds the VersionConflictException without a base version, so the
        // catch below can add the version this call sent.
        try
        {
            using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
            return await ReadJsonAsync<ProjectInfo>(resp, ct).ConfigureAwait(false);
        }
        catch (VersionConflictException ex)
        {
            // Die Ausnahme um die zuletzt gelesene Version ergänzen.
            throw new VersionConflictException(ex.Message, ex.ServerVersion, ex.ServerUpdatedAt, baseVersion);
        }
    }

    public Task<ProjectInfo> RenameProjectAsync(long projectId, string name,
        CancellationToken ct = default)
        => SendJsonAsync<ProjectInfo>(HttpMethod.Patch, $"projects/{projectId}",
            JsonContent.Create(new { name }, options: Json), ct);

    public Task DeleteProjectAsync(long projectId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"projects/{projectId}", content: null, ct);

    // -------------------------------------------------------------- Aufgaben

    /// <summary>GET /assignments: die Aufgaben des angemeldeten Kontos.</summary>
    public Task<AssignmentList> ListAssignmentsAsync(CancellationToken ct = default)
        => SendJsonAsync<AssignmentList>(HttpMethod.Get, "assignments", content: null, ct);

    /// <summary>POST /assignments/{id}/start: den eigenen Projekteintrag anlegen oder öffnen.</summary>
    public async Task<StartedAssignment> StartAssignmentAsync(long assignmentId, CancellationToken ct = default)
    {
        // Uses the raw response because the status code decides whether the entry was new.
        using var resp = await SendAsync(HttpMethod.Post, $"assignments/{assignmentId}/start",
            content: null, ct).ConfigureAwait(false);
        var project = await ReadJsonAsync<ProjectInfo>(resp, ct).ConfigureAwait(false);
        // 201 Created means the project entry was just created; any other success means an
        // existing one was opened.
        return new StartedAssignment(project, resp.StatusCode == HttpStatusCode.Created);
    }

    /// <summary>GET /assignments/{id}/template: die von der Vorlage mitgelieferte Datei. Ohne angehängte Datei → null (404).</summary>
    public async Task<byte[]?> GetAssignmentTemplateAsync(long assignmentId, CancellationToken ct = default)
    {
        try
        {
            // Unlike DownloadAsync, this reads neither an ETag nor a checksum header; it returns
            // the body bytes only.
            using var resp = await SendAsync(HttpMethod.Get, $"assignments/{assignmentId}/template",
                null, ct).ConfigureAwait(false);
            return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (AcademyApiException ex) when (ex.HttpStatus == HttpStatusCode.NotFound)
        {
            // Only 404 is treated as "no template". Other errors still throw.
            return null;
        }
    }

    /// <summary>GET /assignments/{as}/attachments/{id}: die Anlage einer Aufgabe.</summary>
    public async Task<byte[]> GetAssignmentAttachmentAsync(long assignmentId, long attachmentId,
        CancellationToken ct = default)
        => (await DownloadAsync($"assignments/{assignmentId}/attachments/{attachmentId}", ct).ConfigureAwait(false)).Data;

    /// <summary>POST /assignments/{id}/submission: den Stand von Version <paramref name="version"/> einreichen.</summary>
    public Task<SubmissionInfo> SubmitAsync(long assignmentId, int version, CancellationToken ct = default)
        => SendJsonAsync<SubmissionInfo>(HttpMethod.Post, $"assignments/{assignmentId}/submission",
            JsonContent.Create(new { version }, options: Json), ct);

    public Task<SubmissionList> ListSubmissionsAsync(long assignmentId, CancellationToken ct = default)
        => SendJsonAsync<SubmissionList>(HttpMethod.Get, $"assignments/{assignmentId}/submissions",
            content: null, ct);

    /// <summary>
    /// Downloaded through DownloadAsync, so a checksum header, if present, is checked before the
    /// bytes are returned.
    /// </summary>
    public async Task<byte[]> GetSubmissionContentAsync(long submissionId, CancellationToken ct = default)
        => (await DownloadAsync($"submissions/{submissionId}/content", ct).ConfigureAwait(false)).Data;

    // -------------------------------------------------------------- Lehrer: Klassen und Aufgaben

    public Task<ClassList> ListClassesAsync(CancellationToken ct = default)
        => SendJsonAsync<ClassList>(HttpMethod.Get, "classes", content: null, ct);

    public Task<AssignmentInfo> CreateAssignmentAsync(long classId, AssignmentDraft draft, CancellationToken ct = default)
    {
        var body = DraftBody(draft);
        // class_id is added only when creating; UpdateAssignmentAsync sends the same draft body
        // without it.
        body["class_id"] = classId;
        return SendJsonAsync<AssignmentInfo>(HttpMethod.Post, "assignments",
            JsonContent.Create(body, options: Json), ct);
    }

    public Task<AssignmentInfo> UpdateAssignmentAsync(long assignmentId, AssignmentDraft draft, CancellationToken ct = default)
        => SendJsonAsync<AssignmentInfo>(HttpMethod.Patch, $"assignments/{assignmentId}",
            JsonContent.Create(DraftBody(draft), options: Json), ct);

    public Task DeleteAssignmentAsync(long assignmentId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"assignments/{assignmentId}", content: null, ct);

    public async Task<AssignmentInfo> SetAssignmentTemplateAsync(long assignmentId, byte[] data, string fileName,
        CancellationToken ct = default)
    {
        // The file name travels escaped in the query string, and the body holds only the raw
        // bytes.
        using var req = NewRequest(HttpMethod.Put, $"assignments/{assignmentId}/template?name="
                                                   + Uri.EscapeDataString(fileName), Octet(data));
        // As in SaveProjectAsync, the checksum of the uploaded bytes goes in a header; no If-Match
        // version is sent.
        req.Headers.TryAddWithoutValidation("X-Content-SHA256", Sha256Hex(data));
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        return await ReadJsonAsync<AssignmentInfo>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The file name is escaped into the query, and the server returns the new attachment's
    /// metadata.
    /// </summary>
    public Task<AttachmentInfo> AddAttachmentAsync(long assignmentId, string fileName, byte[] data,
        CancellationToken ct = default)
        => SendJsonAsync<AttachmentInfo>(HttpMethod.Post, $"assignments/{assignmentId}/attachments?name="
                                                          + Uri.EscapeDataString(fileName), Octet(data), ct);

    public Task DeleteAttachmentAsync(long assignmentId, long attachmentId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"assignments/{assignmentId}/attachments/{attachmentId}",
            content: null, ct);

    /// <summary>
    /// grade and feedback are sent as a JSON object with exactly these two keys.
    /// </summary>
    public Task<SubmissionInfo> GradeSubmissionAsync(long submissionId, string grade, string feedback,
        CancellationToken ct = default)
        => SendJsonAsync<SubmissionInfo>(HttpMethod.Put, $"submissions/{submissionId}/grade",
            JsonContent.Create(new { grade, feedback }, options: Json), ct);

    /// <summary>
    /// Returning a submission is sent as a DELETE on the submission resource; no body is read.
    /// </summary>
    public Task ReturnSubmissionAsync(long submissionId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"submissions/{submissionId}", content: null, ct);

    // -------------------------------------------------------------- Zustimmung

    /// <summary>POST /zustimmung: meldet die Zustimmung zur Vertragsversion <paramref name="vertragsversion"/>.</summary>
    public Task MeldeZustimmungAsync(string vertragsversion, DateTime zeitpunktUtc, DeviceInfo geraet,
        CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, "zustimmung",
            JsonContent.Create(new Dictionary<string, object?>
            {
                ["contract_version"] = vertragsversion,
                ["accepted_at"] = zeitpunktUtc.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["device_id"] = geraet.Id,
                ["device_name"] = geraet.Name,
            }, options: Json), ct);

    /// <summary>
    /// A null description or null grading notes are sent as empty strings, while a null due date is
    /// sent as JSON null.
    /// </summary>
    private static Dictionary<string, object?> DraftBody(AssignmentDraft d) => new()
    {
        ["title"] = d.Title,
        ["description"] = d.Description ?? "",
        // Lokalen Offset mitsenden.
        ["due_at"] = d.DueAt?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
        ["grading_notes"] = d.GradingNotes ?? "",
    };

    // -------------------------------------------------------------- Transport / Fehlerübersetzung

    private HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent? content,
        bool auth = true)
    {
        // path must not start with a slash, or the base path would be dropped. The logo request
        // passes an absolute address, which replaces the base entirely.
        var req = new HttpRequestMessage(method, new Uri(_baseUrl, path)) { Content = content };
        req.Headers.TryAddWithoutValidation("X-Client", _clientHeader);
        // JSON is the default; the logo and download requests clear it and set their own type.
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Read once into a local, so the emptiness check and the header use the same value even if
        // another thread changes the token.
        var token = SessionToken;
        if (auth && !string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    /// <summary>Sendet die Anfrage und gibt die erfolgreiche Antwort zurück.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path,
        HttpContent? content, CancellationToken ct, bool auth = true)
    {
        // Disposing the request is fine here, because the response body has already been buffered
        // by SendRawAsync.
        using var req = NewRequest(method, path, content, auth);
        return await SendRawAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns only successful responses, which the caller must dispose; every other outcome
    /// becomes an exception.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            // ResponseContentRead: der Antwortkörper ist vollständig gepuffert, bevor die Anfrage entsorgt wird.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // DNS, connection and TLS failures are all reported as offline, with the original
            // exception kept as the inner exception.
            throw new AcademyOfflineException($"Academy-Server nicht erreichbar: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation that the caller did not request is the HttpClient timeout. A real
            // caller cancellation is not caught and propagates unchanged.
            throw new AcademyOfflineException("Zeitüberschreitung beim Academy-Server.", ex);
        }

        if (resp.IsSuccessStatusCode)
            return resp;

        // The error response is disposed only after ToExceptionAsync has read its body.
        using (resp)
            throw await ToExceptionAsync(resp, ct).ConfigureAwait(false);
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, HttpContent? content,
        CancellationToken ct, bool auth = true)
    {
        // The response is disposed as soon as its JSON has been read into T.
        using var resp = await SendAsync(method, path, content, ct, auth).ConfigureAwait(false);
        return await ReadJsonAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private async Task SendNoContentAsync(HttpMethod method, string path, HttpContent? content,
        CancellationToken ct)
    {
        // Only the success status matters; any response body is discarded.
        using var _ = await SendAsync(method, path, content, ct).ConfigureAwait(false);
    }

    private async Task<ProjectContent> DownloadAsync(string path, CancellationToken ct)
    {
        // Sent with the bearer token, unlike the logo request.
        using var req = NewRequest(HttpMethod.Get, path, null);
        req.Headers.Accept.Clear();
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Stays 0 when there is no ETag or when its tag is not an integer, because TryParse writes
        // 0 on failure. For example, the tag "12" with its quotes gives 12.
        var version = 0;
        var tag = resp.Headers.ETag?.Tag;
        if (tag is not null)
            int.TryParse(tag.Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
        // Only the first value of the header is used, with surrounding spaces trimmed.
        string? sha = null;
        if (resp.Headers.TryGetValues("X-Content-SHA256", out var vals))
            foreach (var v in vals) { sha = v.Trim(); break; }
        // Ein nicht zur gemeldeten Prüfsumme passender Inhalt ist beim Transport beschädigt worden.
        if (sha is not null && !string.Equals(sha, Sha256Hex(data), StringComparison.OrdinalIgnoreCase))
            throw new AcademyApiException(resp.StatusCode, "checksum_mismatch",
                "Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). " +
                "Bitte erneut versuchen.");
        // sha is null when the server sent no checksum; in that case no check took place.
        return new ProjectContent(data, version, sha);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // A JSON null literal gives a null value, which is turned into a JsonException and so
            // also reported as invalid_response.
            var value = await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
            return value ?? throw new JsonException("leere Antwort");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // The HTTP status is kept, but the parsing exception is not attached.
            throw new AcademyApiException(resp.StatusCode, "invalid_response",
                "Unerwartete Antwort vom Academy-Server.");
        }
    }

    /// <summary>Wandelt die fehlerhafte Antwort in eine <see cref="AcademyApiException"/>.</summary>
    internal static async Task<AcademyApiException> ToExceptionAsync(HttpResponseMessage resp,
        CancellationToken ct)
    {
        var status = resp.StatusCode;
        // Parsed before the body, from the response headers only.
        var retryAfter = ParseRetryAfter(resp);
        string text;
        try
        {
            text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // A body that cannot be read must not hide the HTTP error, so it is treated as empty.
            text = "";
        }

        ErrorBody? body = null;
        try
        {
            // An empty text also throws JsonException and leaves body null; the literal null gives
            // a null body without an exception.
            body = JsonSerializer.Deserialize<ErrorBody>(text, Json);
        }
        catch (JsonException)
        {
            // kein JSON-Körper (etwa eine HTML-Fehlerseite vom Proxy) – Defaults unten
        }

        // A server error code wins. Otherwise, for example, a 503 HTML page gives server_error, a
        // 401 without a body gives unauthorized, and a 404 without a body gives invalid_response.
        var kind = !string.IsNullOrEmpty(body?.Error)
            ? body!.Error!
            : (int)status >= 500 ? "server_error"
            : status == HttpStatusCode.Unauthorized ? "unauthorized"
            : "invalid_response";
        // Without a server message, a 503 reads "Der Academy-Server meldet einen Fehler (503)."
        var message = !string.IsNullOrEmpty(body?.Message)
            ? body!.Message!
            : $"Der Academy-Server meldet einen Fehler ({(int)status}).";

        // The conflict exception is returned as an AcademyApiException. A missing server version
        // becomes 0, and the base version stays null until SaveProjectAsync adds it.
        if (kind == "version_conflict")
            return new VersionConflictException(message, body?.ServerVersion ?? 0,
                body?.ServerUpdatedAt, null);
        // Passes on every optional field from the body, such as seat counts or the byte limit,
        // along with the wait from Retry-After.
        return new AcademyApiException(status, kind, message, body?.Field, body?.Reason,
            body?.ServerVersion, body?.ServerUpdatedAt, body?.Seats, body?.InUse, body?.MaxBytes, retryAfter);
    }

    /// <summary>
    /// Retry-After can hold either a delay or a date. A delay is returned as given; a date becomes
    /// the time left until then.
    /// </summary>
    private static TimeSpan? ParseRetryAfter(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        if (ra is null) return null;
        if (ra.Delta is { } delta) return delta;
        if (ra.Date is { } date)
        {
            // A date 30 seconds ahead gives 30 seconds; a date in the past is clamped to zero,
            // never a negative wait.
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        return null;
    }

    /// <summary>
    /// Marks every binary upload as application/octet-stream, whether project data, a template or
    /// an attachment.
    /// </summary>
    private static ByteArrayContent Octet(byte[] data)
    {
        var c = new ByteArrayContent(data);
        c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return c;
    }

    /// <summary>
    /// Uses invariant culture, so the number inside the quotes has no culture-specific characters.
    /// </summary>
    private static string Quote(int version) => "\"" + version.ToString(CultureInfo.InvariantCulture) + "\"";

    /// <summary>
    /// Returns 64 lowercase hex characters. Uploads send it in the checksum header, and
    /// DownloadAsync compares against it.
    /// </summary>
    public static string Sha256Hex(byte[] data)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Filled through the shared Json options, so ServerUpdatedAt, InUse and MaxBytes are read from
    /// server_updated_at, in_use and max_bytes. Any field that is missing stays null.
    /// </summary>
    private sealed record ErrorBody(
        string? Error,
        string? Message,
        string? Field,
        string? Reason,
        int? ServerVersion,
        DateTimeOffset? ServerUpdatedAt,
        int? Seats,
        int? InUse,
        long? MaxBytes);
}
