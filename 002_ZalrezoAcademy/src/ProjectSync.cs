namespace Zalrezo.Academy;

using System.Text.Json;

/// <summary>
/// Lädt, speichert und checkt Projekte in die Academy ein – die Backend-Helfer der Agent-Hosts.
/// Jedes Projekt einer Workbench ist
/// eine eigene Akademie-Zeile; zur Verknüpfung liegt neben der lokalen .csproj eine kleine
/// <c>*.academy.json</c> mit Projektnummer, Revision und Prüfsumme.
/// </summary>
public sealed class ProjectSync
{
    /// <summary>Endung der Koppeldatei neben der gleichnamigen .csproj.</summary>
    public const string SidecarSuffix = ".academy.json";
    private readonly AcademyClient _client;
    private readonly TimeProvider _time;

    /// <summary><paramref name="time"/> nur für Tests; sonst UTC jetzt.</summary>
    public ProjectSync(AcademyClient client, TimeProvider? time = null)
    {
        _client = client;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Pfad der Koppeldatei zu einer .csproj.</summary>
    public static string SidecarPath(string projectFile)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(projectFile))!;
        // Only the last extension is dropped: "App.csproj" gives "App.academy.json" in the same
        // folder as the project file.
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(projectFile) + SidecarSuffix);
    }

    /// <summary>Koppelung zur .csproj lesen; kein Fehler bei fehlender oder defekter Datei.</summary>
    public static CloudLink? LoadLink(string projectFile)
    {
        try
        {
            var path = SidecarPath(projectFile);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<CloudLink>(File.ReadAllBytes(path), SidecarJson);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed sidecar all read as not linked, so callers cannot
            // tell these cases apart.
            return null;
        }
    }

    /// <summary>Koppelung atomar schreiben (Temp-Datei, dann verschieben).</summary>
    public static void SaveLink(string projectFile, CloudLink link)
    {
        // IOException bewusst nicht gefangen: eine nicht schreibbare Sidecar-Datei gilt für
        // den Aufrufer als Fehler.
        WriteAtomic(SidecarPath(projectFile), JsonSerializer.SerializeToUtf8Bytes(link, SidecarJson));
    }

    /// <summary>
    /// Verknüpfung der .csproj lösen: Sidecar weg, Projektdatei bleibt unberührt.
    /// Lösch-Fehler werden geschluckt.
    /// </summary>
    public static void RemoveLink(string projectFile)
    {
        try { File.Delete(SidecarPath(projectFile)); } catch { }
    }

    /// <summary>Weicht die Datei von der zuletzt mit der Akademie synchronisierten Fassung ab?</summary>
    public static bool HasLocalChanges(string projectFile, CloudLink link) =>
        !string.Equals(AcademyClient.Sha256Hex(File.ReadAllBytes(projectFile)), link.Sha256,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Neues Projekt hochladen und die .csproj damit verknüpfen.</summary>
    public async Task<CloudLink> UploadNewAsync(string projectFile, string name,
        long? assignmentId = null, CancellationToken ct = default)
    {
        // The whole file is read into memory and uploaded as one byte array.
        var data = await File.ReadAllBytesAsync(projectFile, ct).ConfigureAwait(false);
        var info = await _client.CreateProjectAsync(name, data, assignmentId, ct).ConfigureAwait(false);
        return Remember(projectFile, info);
    }

    /// <summary>
    /// Änderungen der belegten .csproj hochladen. Unveränderte Datei ⇒ kein Upload,
    /// die bestehende Koppelung gilt. Versionskonflikte des Servers werden weitergereicht.
    /// </summary>
    public async Task<CloudLink> SaveAsync(string projectFile, CancellationToken ct = default)
    {
        var link = LoadLink(projectFile)
            ?? throw new InvalidOperationException("Projekt ist nicht mit der Academy verknüpft.");
        var data = await File.ReadAllBytesAsync(projectFile, ct).ConfigureAwait(false);
        // The comparison ignores case because hex digests may differ only in letter case. A match
        // skips the upload and returns the stored link unchanged, including its SyncedAt.
        if (string.Equals(AcademyClient.Sha256Hex(data), link.Sha256, StringComparison.OrdinalIgnoreCase))
            return link;
        // The linked version goes up as the expected base. If the server raises a conflict,
        // Remember is never reached and the sidecar keeps its old values.
        var info = await _client.SaveProjectAsync(link.ProjectId, data, link.Version, ct)
            .ConfigureAwait(false);
        return Remember(projectFile, info);
    }

    /// <summary>Konfliktanzeige „Trotzdem speichern": Datei gegen die
    /// Server-Version hochladen und neu verknüpfen.</summary>
    public async Task<CloudLink> SaveOverwritingAsync(string projectFile,
        VersionConflictException conflict, CancellationToken ct = default)
    {
        var link = LoadLink(projectFile)
            ?? throw new InvalidOperationException("Projekt ist nicht mit der Academy verknüpft.");
        var data = await File.ReadAllBytesAsync(projectFile, ct).ConfigureAwait(false);
        // The conflict's server version is sent as the base, so this upload replaces the server
        // copy instead of conflicting again.
        var info = await _client.SaveProjectAsync(link.ProjectId, data, conflict.ServerVersion, ct)
            .ConfigureAwait(false);
        return Remember(projectFile, info);
    }

    /// <summary>
    /// Konflikt-Choice „Als Kopie speichern": die Datei als eigenständiges
    /// neues Projekt hochladen; die .csproj wird anschließend mit der Kopie verknüpft.
    /// </summary>
    public Task<CloudLink> SaveAsCopyAsync(string projectFile, string copyName,
        CancellationToken ct = default) => UploadNewAsync(projectFile, copyName, ct: ct);

    /// <summary>
    /// Projekt herunterladen: bestehende .csproj wird atomar ersetzt, neue Datei entsteht
    /// neu. Die Version des Downloads gewinnt, die der Projektdaten dient nur als Rückfall.
    /// </summary>
    public async Task<CloudLink> DownloadAsync(long projectId, string projectFile,
        CancellationToken ct = default)
    {
        var info = await _client.GetProjectAsync(projectId, ct).ConfigureAwait(false);
        var content = await _client.DownloadProjectAsync(projectId, ct).ConfigureAwait(false);
        WriteAtomic(projectFile, content.Data);
        // A download version of zero or less counts as absent. For example, content version 0 with
        // project version 7 links version 7.
        var version = content.Version > 0 ? content.Version : info.Version;
        // The checksum comes from the bytes just written, not from server metadata, so
        // HasLocalChanges compares against exactly what is on disk.
        return Remember(projectFile, info with { Version = version, Sha256 = AcademyClient.Sha256Hex(content.Data) });
    }

    /// <summary>
    /// Verknüpftes Projekt frisch vom Server holen: ob es schreibgeschützt ist und wie es heißt.
    /// Abweichungen werden in die Koppelung übernommen.
    /// </summary>
    public async Task<CloudLink?> RefreshLinkAsync(string projectFile, CancellationToken ct = default)
    {
        var link = LoadLink(projectFile);
        // An unlinked file returns null without contacting the server.
        if (link is null) return null;
        var info = await _client.GetProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        // Only the read-only flag and the name are compared. When both match, nothing is written.
        if (info.ReadOnly == link.ReadOnly && info.Name == link.Name) return link;
        link = link with { ReadOnly = info.ReadOnly, Name = info.Name };
        SaveLink(projectFile, link);
        return link;
    }

    /// <summary>
    /// Aufgabe starten und die Arbeitskopie herunterladen. Hat die Aufgabe keine Vorlage,
    /// legt der Aufrufer eine leere Arbeitskopie an (<paramref name="createEmptyProject"/>),
    /// die hochgeladen und verknüpft wird.
    /// </summary>
    public async Task<CloudLink> StartAssignmentAsync(long assignmentId, string projectFile,
        string projectName, Func<byte[]>? createEmptyProject = null, CancellationToken ct = default)
    {
        try
        {
            // When createEmptyProject is null, a no_template error is not caught and reaches the
            // caller.
            var started = await _client.StartAssignmentAsync(assignmentId, ct).ConfigureAwait(false);
            return await DownloadAsync(started.Project.Id, projectFile, ct).ConfigureAwait(false);
        }
        catch (AcademyApiException ex) when (ex.Is(AcademyErrorCodes.NoTemplate) && createEmptyProject is not null)
        {
            // Arbeitskopie existiert schon ⇒ nicht anlegen, sondern herunterladen.
            var existing = await FindWorkingCopyAsync(assignmentId, ct).ConfigureAwait(false);
            // This check runs before anything is written, so an existing working copy is
            // downloaded rather than replaced by a blank local file.
            if (existing is not null)
                return await DownloadAsync(existing.Id, projectFile, ct).ConfigureAwait(false);
            // The empty project must be on disk first because UploadNewAsync reads its bytes from
            // the file. It is written even if the upload then fails.
            WriteAtomic(projectFile, createEmptyProject());
            try
            {
                return await UploadNewAsync(projectFile, projectName, assignmentId, ct).ConfigureAwait(false);
            }
            catch (AcademyApiException race) when (race.Is(AcademyErrorCodes.AlreadyStarted))
            {
                // Inzwischen angelegte Arbeitskopie gewinnt; keine zweite anlegen.
                existing = await FindWorkingCopyAsync(assignmentId, ct).ConfigureAwait(false);
                // If the server reports already_started but the listing has no matching project,
                // the original error propagates.
                if (existing is null) throw;
                return await DownloadAsync(existing.Id, projectFile, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Existierende Arbeitskopie der Abgabe (Projektliste durchsuchen).</summary>
    private async Task<ProjectInfo?> FindWorkingCopyAsync(long assignmentId, CancellationToken ct)
    {
        var listing = await _client.ListProjectsAsync(ct).ConfigureAwait(false);
        // The first project with this assignment id wins. If several match, the listing order
        // decides.
        foreach (var project in listing.Projects)
            if (project.AssignmentId == assignmentId) return project;
        return null;
    }

    /// <summary>Abgabe mit der aktuellen Fassung einreichen: erst Save, dann Submit.</summary>
    public async Task<SubmissionInfo> SubmitAsync(long assignmentId, string projectFile,
        CancellationToken ct = default)
    {
        // Saving first makes the submission reference the version on the server. An unchanged file
        // submits the version already linked.
        var link = await SaveAsync(projectFile, ct).ConfigureAwait(false);
        var submission = await _client.SubmitAsync(assignmentId, link.Version, ct).ConfigureAwait(false);
        // After submitting, the link is marked read-only locally and keeps the version and
        // checksum from the save.
        SaveLink(projectFile, link with { ReadOnly = true, SyncedAt = _time.GetUtcNow() });
        return submission;
    }

    private CloudLink Remember(string projectFile, ProjectInfo info)
    {
        // The base URL is stored so each link records which server it belongs to.
        var link = new CloudLink(info.Id, info.Version, info.Sha256, info.Name, info.ReadOnly,
            info.AssignmentId, _time.GetUtcNow(), _client.BaseUrl.ToString());
        SaveLink(projectFile, link);
        return link;
    }

    /// <summary>Atomarer Schreibzugriff: Temp-Datei im Zielverzeichnis, dann Move.</summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The random eight-hex-digit suffix keeps two writers to the same target from sharing one
        // temp file. The temp file sits beside the target, so the move stays on one volume and
        // replaces the file in one step.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllBytes(temp, data);
        // With overwrite: true an existing file is replaced. Without it, every re-download or
        // sidecar update would throw, since the target normally exists.
        File.Move(temp, target, overwrite: true);
    }

    // Eingerückte Ausgabe der Koppeldatei.
    private static readonly JsonSerializerOptions SidecarJson = new(AcademyClient.Json)
    {
        WriteIndented = true,
    };
}
