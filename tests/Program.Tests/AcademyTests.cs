using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Zalrezo.Academy;
using Zalrezo.Academy.Stub;

namespace Program.Tests;

/// <summary>The Academy server stand-in, started in-process on 127.0.0.1 with a free port.</summary>
public sealed class AcademyFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system choose a free port, so parallel runs do not clash; the real address
    /// is only known after the app has started.
    /// </summary>
    public WebApplication App { get; } = AcademyServer.Create(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// The seed file is copied next to the test assembly and supplies the logins and passwords that
    /// SignIn uses.
    /// </summary>
    public Seed Seed { get; } = Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
    /// <summary>
    /// Read after InitializeAsync, so App.Urls holds the bound address with the chosen port rather
    /// than the port-0 request.
    /// </summary>
    public string BaseUrl => App.Urls.First() + "/api/v1/";
    public Task InitializeAsync() => App.StartAsync();
    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// xUnit creates one instance per test, so each test gets its own temporary directory, while the
/// server comes from the shared class fixture.
/// </summary>
public sealed class AcademyTests(AcademyFixture server) : IClassFixture<AcademyFixture>, IDisposable
{
    private static readonly DeviceInfo Device = new("device-1", "Test PC");
    private readonly string _dir = Directory.CreateTempSubdirectory("academy").FullName;

    /// <summary>
    /// Deletes recursively, because sidecar files and downloaded copies stay in the directory after
    /// a test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Passing an HttpClient lets a test put a handler such as TamperingHandler between the client
    /// and the server. Single throws if the login is not in the seed, which keeps a typo from
    /// turning into a wrong-password test.
    /// </summary>
    private async Task<AcademyClient> SignIn(string login, HttpClient? http = null)
    {
        var client = http is null ? new AcademyClient(server.BaseUrl, "test") : new AcademyClient(http, server.BaseUrl, "test");
        await client.LoginAsync(login, server.Seed.Accounts.Single(a => a.Login == login).Password, Device);
        return client;
    }

    private string FileWith(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task Sign_in_reads_the_session_and_sign_out_ends_it()
    {
        using var client = await SignIn("anna");
        var session = await client.GetSessionAsync();
        Assert.Equal(("Anna Albers", AccountRoles.Student, "Berufsschule Nord"),
            (session.Account.DisplayName, session.Account.Role, session.Account.Organisation.Name));
        // The token stored by the client must equal the one the server reports for the session.
        Assert.Equal(client.SessionToken, session.Token);

        var token = client.SessionToken;
        await client.LogoutAsync();
        Assert.False(client.HasSession);
        // Putting the old token back shows that LogoutAsync ended the session on the server, not
        // just in the client: the next call gets 401 with the Unauthorized code.
        client.SessionToken = token;
        var ex = await Assert.ThrowsAsync<AcademyApiException>(() => client.GetSessionAsync());
        Assert.Equal((HttpStatusCode.Unauthorized, AcademyErrorCodes.Unauthorized), (ex.HttpStatus, ex.ErrorCode));
    }

    [Fact]
    public async Task Wrong_password_status_and_consent()
    {
        using var client = new AcademyClient(server.BaseUrl, "test");
        var ex = await Assert.ThrowsAsync<AcademyApiException>(() => client.LoginAsync("anna", "falsch", Device));
        Assert.True(ex.Is(AcademyErrorCodes.InvalidCredentials));
        Assert.False(client.HasSession);

        // The status call needs no session, so it works on the client whose login failed.
        var status = await client.GetStatusAsync();
        Assert.True(status!.Ok);
        Assert.Equal(60, status.Lease.HeartbeatSeconds);

        // Reporting consent without a session is refused. With a session it succeeds, and a null
        // first argument is turned away as InvalidRequest.
        await Assert.ThrowsAsync<AcademyApiException>(() => client.MeldeZustimmungAsync("2026-1", DateTime.UtcNow, Device));
        using var signedIn = await SignIn("anna");
        await signedIn.MeldeZustimmungAsync("2026-1", DateTime.UtcNow, Device);
        var missing = await Assert.ThrowsAsync<AcademyApiException>(() => signedIn.MeldeZustimmungAsync(null!, DateTime.UtcNow, Device));
        Assert.True(missing.Is(AcademyErrorCodes.InvalidRequest));
    }

    [Fact]
    public async Task Logo_variant_theme_and_refusals()
    {
        using var client = await SignIn("anna");
        var logo = (await client.GetSessionAsync()).Account.Organisation.Logo!;
        byte[] Png(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "logos", name));

        // Without aufHauptfarbe the dark variant is chosen and marked as meant for a dark
        // background. With aufHauptfarbe the app variant wins. If both of those URLs are removed
        // with a record `with` copy, the light base image is used and ForDarkBackground is false.
        var dark = await client.GetOrganisationLogoAsync(logo);
        Assert.Equal(Png("dark.png"), dark!.Data);
        Assert.True(dark.ForDarkBackground);
        Assert.Equal(Png("app.png"), (await client.GetOrganisationLogoAsync(logo, aufHauptfarbe: true))!.Data);
        var light = await client.GetOrganisationLogoAsync(logo with { DarkUrl = null, AppUrl = null }, aufHauptfarbe: true);
        Assert.Equal(Png("light.png"), light!.Data);
        Assert.False(light.ForDarkBackground);

        // A logo URL that does not exist, and a URL that answers with something other than an
        // image (the status endpoint), both give null rather than an exception.
        Assert.Null(await client.GetOrganisationLogoAsync(new OrganisationLogo(server.BaseUrl + "organisation/logo/none.png", null, "1")));
        Assert.Null(await client.GetOrganisationLogoAsync(new OrganisationLogo(server.BaseUrl + "status", null, "1")));
    }

    [Fact]
    public async Task Lease_is_refused_by_the_licence_server()
    {
        using var client = await SignIn("anna");
        await using var manager = new LeaseManager(client, Device);
        var status = await manager.StartAsync();
        Assert.Equal((LeaseState.NoQuota, AcademyErrorCodes.NoQuota), (status.State, status.Reason));
        Assert.Contains("Lizenzkontingent", status.Message);
        Assert.False(status.IsLicensed);
        Assert.Null(manager.Token);

        Assert.Equal(LeaseState.NoQuota, (await manager.HeartbeatNowAsync()).State);
        // Releasing a lease that was never granted still puts the manager back to Inactive.
        await manager.ReleaseAsync();
        Assert.Equal(LeaseStatus.Inactive, manager.Status);

        // No lease was ever issued, so a raw heartbeat for lease id 1 is answered with NotFound.
        var ex = await Assert.ThrowsAsync<AcademyApiException>(() => client.HeartbeatAsync(1));
        Assert.True(ex.Is(AcademyErrorCodes.NotFound));
    }

    [Fact]
    public async Task Lease_against_an_unreachable_server_is_offline()
    {
        // Binding to port 0 and stopping again yields a port that nothing listens on. The
        // connection is refused, and the client reports that as AcademyOfflineException instead of
        // an API error.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new AcademyClient($"http://127.0.0.1:{port}/api/v1/", "test");
        await using var manager = new LeaseManager(client, Device);
        await Assert.ThrowsAsync<AcademyOfflineException>(() => manager.StartAsync());
    }

    [Fact]
    public void Lease_token_verifier_refuses_bad_tokens()
    {
        var verifier = new LeaseTokenVerifier();
        string B64(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));
        LeaseTokenError Check(string token) => verifier.Verify(token, Device.Id).Error;

        // A token is two base64url parts joined by one dot, the second being the signature. Each
        // case breaks one rule: empty or missing parts, a third part, padding, a one-character
        // part, a character outside the base64url alphabet, or a first part that is not JSON.
        foreach (var malformed in new[] { "", "abc", "a.", ".b", "a.b.c", "QQ==.QQ", "Q.QQ", "a+b.QQ", B64("no json") + ".QQ" })
            Assert.Equal(LeaseTokenError.Malformed, Check(malformed));

        var signature = "." + Base64Url.EncodeToString(new byte[64]);
        // An unknown kid is reported before any signature is checked.
        Assert.Equal(LeaseTokenError.UnknownKey, Check(B64("""{"kid":"other-kid","v":1}""") + signature));
        // Every claim is plausible: hw matches Device.Id and exp lies far in the future. Only the
        // signature can fail, whether it has 64 bytes or is short.
        var known = B64($$"""{"v":1,"typ":"zalrezo-lease","kid":"{{AcademyKeys.ProdKid}}","lid":1,"prod":"Zalrezo","hw":"device-1","iat":0,"exp":9999999999}""");
        Assert.Equal(LeaseTokenError.BadSignature, Check(known + signature));
        Assert.Equal(LeaseTokenError.BadSignature, Check(known + ".QUJD"));

        // The constructor rejects a key of 31 bytes with ArgumentException.
        Assert.Throws<ArgumentException>(() => new LeaseTokenVerifier(new Dictionary<string, byte[]> { ["k"] = new byte[31] }));
    }

    [Fact]
    public async Task Projects_are_created_listed_read_saved_renamed_and_deleted()
    {
        using var client = await SignIn("anna");
        var data = Encoding.UTF8.GetBytes("<Project />");
        // The ampersand in the name checks that names survive encoding in transit. The returned
        // version starts at 1, and the hash matches Sha256Hex computed locally.
        var created = await client.CreateProjectAsync("Schaltplan & Co", data);
        Assert.Equal(("Schaltplan & Co", 1, AcademyClient.Sha256Hex(data)), (created.Name, created.Version, created.Sha256));
        // Project records compare by value, so the created record must reappear unchanged in the
        // list and in a single read.
        Assert.Contains(created, (await client.ListProjectsAsync()).Projects);
        Assert.Equal(created, await client.GetProjectAsync(created.Id));

        var content = await client.DownloadProjectAsync(created.Id);
        Assert.Equal(data, content.Data);
        Assert.Equal((1, created.Sha256), (content.Version, content.Sha256));

        // Saving on base version 1 gives version 2. A second save that still claims base 1 is
        // stale and raises VersionConflictException carrying both versions (server 2, local 1).
        var saved = await client.SaveProjectAsync(created.Id, [1, 2, 3], baseVersion: 1);
        Assert.Equal(2, saved.Version);
        var conflict = await Assert.ThrowsAsync<VersionConflictException>(() => client.SaveProjectAsync(created.Id, [4], baseVersion: 1));
        Assert.Equal((2, 1), (conflict.ServerVersion, conflict.LocalVersion));

        Assert.Equal("Neu", (await client.RenameProjectAsync(created.Id, "Neu")).Name);
        using var ben = await SignIn("ben");
        // Another user's project is answered with NotFound, not Forbidden, so its existence is not
        // revealed.
        Assert.True((await Assert.ThrowsAsync<AcademyApiException>(() => ben.GetProjectAsync(created.Id))).Is(AcademyErrorCodes.NotFound));
        var empty = await Assert.ThrowsAsync<AcademyApiException>(() => client.CreateProjectAsync("", data));
        Assert.True(empty.Is(AcademyErrorCodes.InvalidRequest));

        await client.DeleteProjectAsync(created.Id);
        Assert.DoesNotContain((await client.ListProjectsAsync()).Projects, p => p.Id == created.Id);
        await Assert.ThrowsAsync<AcademyApiException>(() => client.GetProjectAsync(created.Id));
    }

    /// <summary>
    /// Only alters responses that carry the checksum header; in these tests those are downloads.
    /// Its value is swapped for a hex digest that cannot match the body.
    /// </summary>
    private sealed class TamperingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (response.Headers.Remove("X-Content-SHA256")) response.Headers.Add("X-Content-SHA256", new string('0', 64));
            return response;
        }
    }

    [Fact]
    public async Task A_tampered_download_checksum_is_reported()
    {
        using var client = await SignIn("anna", new HttpClient(new TamperingHandler()));
        var created = await client.CreateProjectAsync("p", [1]);
        // The client hashes the downloaded body and compares it with the header, so the altered
        // header surfaces as ChecksumMismatch.
        var ex = await Assert.ThrowsAsync<AcademyApiException>(() => client.DownloadProjectAsync(created.Id));
        Assert.True(ex.Is(AcademyErrorCodes.ChecksumMismatch));
    }

    [Fact]
    public async Task ProjectSync_links_saves_and_resolves_conflicts()
    {
        using var client = await SignIn("anna");
        var sync = new ProjectSync(client);
        var file = FileWith("Anlage.csproj", "v1");

        // The link is stored in a sidecar file named after the project file's stem, in the same
        // directory.
        var link = await sync.UploadNewAsync(file, "Anlage");
        Assert.Equal(link, ProjectSync.LoadLink(file));
        Assert.Equal(Path.Combine(_dir, "Anlage.academy.json"), ProjectSync.SidecarPath(file));
        Assert.False(ProjectSync.HasLocalChanges(file, link));
        // An unchanged file is not uploaded again, and the same link comes back.
        Assert.Equal(link, await sync.SaveAsync(file));

        File.WriteAllText(file, "v2");
        Assert.True(ProjectSync.HasLocalChanges(file, link));
        var saved = await sync.SaveAsync(file);
        Assert.Equal((link.ProjectId, 2), (saved.ProjectId, saved.Version));

        // a second copy of the same project, saved meanwhile, makes the first one stale
        var other = FileWith("Kopie.csproj", "v2");
        var otherLink = await sync.DownloadAsync(link.ProjectId, other);
        Assert.Equal((2, "v2"), (otherLink.Version, File.ReadAllText(other)));
        File.WriteAllText(other, "v3 other");
        await sync.SaveAsync(other);
        File.WriteAllText(file, "v3 mine");
        // The failed save leaves the sidecar at version 2. SaveOverwritingAsync then writes over
        // the server's version 3, which gives version 4 with this file's content.
        var conflict = await Assert.ThrowsAsync<VersionConflictException>(() => sync.SaveAsync(file));
        Assert.Equal(2, ProjectSync.LoadLink(file)!.Version);
        var overwritten = await sync.SaveOverwritingAsync(file, conflict);
        Assert.Equal(4, overwritten.Version);
        Assert.Equal("v3 mine"u8.ToArray(), (await client.DownloadProjectAsync(link.ProjectId)).Data);

        File.WriteAllText(other, "v4 other");
        // The second copy is still at version 3, so it now conflicts. Saving it as a copy creates
        // a new project that starts again at version 1.
        await Assert.ThrowsAsync<VersionConflictException>(() => sync.SaveAsync(other));
        var copy = await sync.SaveAsCopyAsync(other, "Kopie");
        Assert.NotEqual(link.ProjectId, copy.ProjectId);
        Assert.Equal(("Kopie", 1), (copy.Name, copy.Version));

        await client.RenameProjectAsync(link.ProjectId, "Anlage neu");
        // RefreshLinkAsync fetches server-side changes such as a rename and writes them into the
        // sidecar.
        Assert.Equal("Anlage neu", (await sync.RefreshLinkAsync(file))!.Name);
        Assert.Equal("Anlage neu", ProjectSync.LoadLink(file)!.Name);

        // A sidecar that cannot be parsed counts as no link, for both the local load and the
        // refresh.
        File.WriteAllText(ProjectSync.SidecarPath(file), "{ broken");
        Assert.Null(ProjectSync.LoadLink(file));
        Assert.Null(await sync.RefreshLinkAsync(file));
    }

    /// <summary>
    /// Assumes the teacher has exactly one class. The due date is yesterday, so every submission in
    /// these tests is late. With a template, the bytes are uploaded under a fixed file name.
    /// </summary>
    private async Task<AssignmentInfo> NewAssignment(AcademyClient teacher, string title, byte[]? template = null)
    {
        var cls = Assert.Single((await teacher.ListClassesAsync()).Classes);
        var draft = new AssignmentDraft(title, "Beschreibung", DateTimeOffset.Now.AddDays(-1), "Notizen");
        var assignment = await teacher.CreateAssignmentAsync(cls.Id, draft);
        return template is null ? assignment : await teacher.SetAssignmentTemplateAsync(assignment.Id, template, "vorlage.csproj");
    }

    /// <summary>
    /// The list view is used because it carries the per-role fields: status and notes for the
    /// student, counts for the teacher.
    /// </summary>
    private static async Task<AssignmentInfo> Listed(AcademyClient client, long id) =>
        (await client.ListAssignmentsAsync()).Assignments.Single(a => a.Id == id);

    [Fact]
    public async Task An_assignment_is_set_started_submitted_graded_and_returned()
    {
        using var teacher = await SignIn("lehrer");
        using var anna = await SignIn("anna");
        var cls = Assert.Single((await teacher.ListClassesAsync()).Classes);
        Assert.Equal(("E1a", 2), (cls.Name, cls.StudentCount));
        var assignment = await NewAssignment(teacher, "Schaltung", "vorlage"u8.ToArray());
        // Size 7 is the byte length of "vorlage".
        Assert.Equal(("vorlage.csproj", 7L), (assignment.Template!.Name, assignment.Template.Size));
        var attachment = await teacher.AddAttachmentAsync(assignment.Id, "plan.pdf", [1, 2, 3]);

        var open = await Listed(anna, assignment.Id);
        Assert.Equal((AssignmentStatuses.Open, true, "E1a"), (open.Status, open.HasTemplate, open.Class.Name));
        Assert.Equal(attachment, Assert.Single(open.Attachments!));
        // Grading notes are hidden from the student but shown to the teacher further down.
        Assert.Null(open.GradingNotes);

        var sync = new ProjectSync(anna);
        var file = Path.Combine(_dir, "Schaltung.csproj");
        // Starting writes the template into the local file, links a new project to the assignment
        // and moves the status to InProgress.
        var link = await sync.StartAssignmentAsync(assignment.Id, file, "Schaltung");
        Assert.Equal(("vorlage", assignment.Id), (File.ReadAllText(file), link.AssignmentId));
        Assert.Equal(link.ProjectId, (await Listed(anna, assignment.Id)).ProjectId);
        Assert.Equal(AssignmentStatuses.InProgress, (await Listed(anna, assignment.Id)).Status);
        Assert.Equal([1, 2, 3], await anna.GetAssignmentAttachmentAsync(assignment.Id, attachment.Id));
        Assert.Equal("vorlage"u8.ToArray(), await anna.GetAssignmentTemplateAsync(assignment.Id));

        File.WriteAllText(file, "fertig");
        var submission = await sync.SubmitAsync(assignment.Id, file);
        // Version 2 shows the edited file was saved before the hand-in. Late is true because of
        // yesterday's due date.
        Assert.Equal((2, true), (submission.Version, submission.Late));
        // After submission the project is read-only both in the sidecar and on the server.
        Assert.True(ProjectSync.LoadLink(file)!.ReadOnly);
        Assert.True((await anna.GetProjectAsync(link.ProjectId)).ReadOnly);

        var inbox = Assert.Single((await teacher.ListSubmissionsAsync(assignment.Id)).Submissions);
        Assert.Equal("Anna Albers", inbox.Student!.DisplayName);
        Assert.Equal("fertig"u8.ToArray(), await teacher.GetSubmissionContentAsync(inbox.Id));
        var graded = await teacher.GradeSubmissionAsync(inbox.Id, "1", "Gut");
        Assert.Equal(("1", "Gut"), (graded.Grade, graded.Feedback));
        Assert.NotNull(graded.GradedAt);
        var teaching = await Listed(teacher, assignment.Id);
        Assert.Equal((AssignmentStatuses.Teaching, 1, 0, 1, "Notizen"),
            (teaching.Status, teaching.SubmissionCount, teaching.UngradedCount, teaching.StartedCount, teaching.GradingNotes));
        var seen = await Listed(anna, assignment.Id);
        Assert.Equal((AssignmentStatuses.Graded, "1"), (seen.Status, seen.Submission!.Grade));

        // Returning the submission lifts read-only, which the refreshed link shows, and the
        // student can save version 3.
        await teacher.ReturnSubmissionAsync(inbox.Id);
        Assert.False((await sync.RefreshLinkAsync(file))!.ReadOnly);
        File.WriteAllText(file, "verbessert");
        Assert.Equal(3, (await sync.SaveAsync(file)).Version);
    }

    [Fact]
    public async Task Starting_an_assignment_without_a_template()
    {
        using var teacher = await SignIn("lehrer");
        using var ben = await SignIn("ben");
        var assignment = await NewAssignment(teacher, "Ohne Vorlage");
        var sync = new ProjectSync(ben);

        var refused = await Assert.ThrowsAsync<AcademyApiException>(
            () => sync.StartAssignmentAsync(assignment.Id, Path.Combine(_dir, "a.csproj"), "Leer"));
        Assert.True(refused.Is(AcademyErrorCodes.NoTemplate));
        // Without a template the download returns null instead of throwing.
        Assert.Null(await ben.GetAssignmentTemplateAsync(assignment.Id));

        // With a content factory, starting works even without a template.
        var first = await sync.StartAssignmentAsync(assignment.Id, Path.Combine(_dir, "a.csproj"), "Leer", () => "leer"u8.ToArray());
        Assert.Equal(("Leer", assignment.Id), (first.Name, first.AssignmentId));
        // A second start reuses the existing project and writes its server content, "leer", so the
        // new factory's bytes are not used.
        var second = await sync.StartAssignmentAsync(assignment.Id, Path.Combine(_dir, "b.csproj"), "Leer", () => "anders"u8.ToArray());
        Assert.Equal(first.ProjectId, second.ProjectId);
        Assert.Equal("leer", File.ReadAllText(Path.Combine(_dir, "b.csproj")));
        var again = await Assert.ThrowsAsync<AcademyApiException>(() => ben.CreateProjectAsync("x", [1], assignment.Id));
        Assert.True(again.Is(AcademyErrorCodes.AlreadyStarted));
    }

    [Fact]
    public async Task Assignment_error_paths_and_teacher_changes()
    {
        using var teacher = await SignIn("lehrer");
        using var anna = await SignIn("anna");
        var assignment = await NewAssignment(teacher, "Fehler", [9]);
        // ThrowsAnyAsync also accepts subclasses of AcademyApiException, so every failure here is
        // compared by error code alone.
        async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAnyAsync<AcademyApiException>(call)).ErrorCode;

        Assert.Equal(AcademyErrorCodes.NotStarted, await Code(() => anna.SubmitAsync(assignment.Id, 1)));
        var project = (await anna.StartAssignmentAsync(assignment.Id)).Project;
        // A wrong base version at submission raises the version-conflict subtype.
        Assert.IsType<VersionConflictException>(await Record.ExceptionAsync(() => anna.SubmitAsync(assignment.Id, 7)));
        await anna.SubmitAsync(assignment.Id, project.Version);
        Assert.Equal(AcademyErrorCodes.AlreadySubmitted, await Code(() => anna.SubmitAsync(assignment.Id, project.Version)));
        // After submission, saves are refused as ReadOnly, and the teacher cannot delete an
        // assignment that has submissions.
        Assert.Equal(AcademyErrorCodes.ReadOnly, await Code(() => anna.SaveProjectAsync(project.Id, [1], project.Version)));
        Assert.Equal(AcademyErrorCodes.HasSubmissions, await Code(() => teacher.DeleteAssignmentAsync(assignment.Id)));
        Assert.Equal(AcademyErrorCodes.Forbidden, await Code(() => anna.ListClassesAsync()));
        Assert.Equal(AcademyErrorCodes.Forbidden, await Code(() => anna.ListSubmissionsAsync(assignment.Id)));

        var other = await NewAssignment(teacher, "Entwurf");
        // Null fields in the draft clear the stored values: the description becomes empty and the
        // due date null.
        var updated = await teacher.UpdateAssignmentAsync(other.Id, new AssignmentDraft("Neu", null, null, null));
        Assert.Equal(("Neu", "", (DateTimeOffset?)null), (updated.Title, updated.Description, updated.DueAt));
        var attachment = await teacher.AddAttachmentAsync(other.Id, "a.txt", [1]);
        await teacher.DeleteAttachmentAsync(other.Id, attachment.Id);
        Assert.Empty((await Listed(teacher, other.Id)).Attachments!);
        // Deleting an attachment that is already gone gives NotFound.
        Assert.Equal(AcademyErrorCodes.NotFound, await Code(() => teacher.DeleteAttachmentAsync(other.Id, attachment.Id)));
        await teacher.DeleteAssignmentAsync(other.Id);
        Assert.DoesNotContain((await teacher.ListAssignmentsAsync()).Assignments, a => a.Id == other.Id);
    }

    [Fact]
    public void SessionStore_saves_loads_and_clears_the_token()
    {
        // Save has to create the missing sub directory itself.
        var store = new SessionStore(Path.Combine(_dir, "sub", "session.bin"));
        Assert.Null(store.Load());
        store.Save("token-1");
        Assert.Equal("token-1", store.Load());
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(store.FilePath));
        store.Clear();
        Assert.Null(store.Load());
        // A file holding only whitespace counts as no session.
        File.WriteAllText(store.FilePath, " \n ");
        Assert.Null(store.Load());
    }
}
