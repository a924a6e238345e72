// Academy server stand-in (see AcademyServer.cs): classes, assignments and submissions.
namespace Zalrezo.Academy.Stub;

public static partial class AcademyServer
{
    private static void MapAssignments(RouteGroupBuilder authed, State state)
    {
        authed.MapGet("classes", (HttpContext ctx) =>
        {
            if (NotTeacher(ctx) is { } refused) return refused;
            lock (state)
                return Results.Json(new ClassList(state.Seed.Classes.Where(c => c.TeacherId == Me(ctx).Id)
                    .Select(c => new ClassSummary(c.Id, c.Name, c.StudentIds.Length)).ToList()));
        });
        authed.MapGet("assignments", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            lock (state)
                return Results.Json(new AssignmentList(state.Assignments.Values
                    .Where(a => state.Attends(a, me.Id))
                    .Select(a => state.Info(a, me)).ToList()));
        });
        authed.MapPost("assignments", async (HttpContext ctx) =>
        {
            var body = await Body<AssignmentBody>(ctx.Request);
            if (NotTeacher(ctx) is { } refused) return refused;
            lock (state)
            {
                if (state.Seed.Classes.FirstOrDefault(c => c.Id == body?.ClassId && c.TeacherId == Me(ctx).Id) is not { } cls)
                    return Error(404, AcademyErrorCodes.NotFound, "Keine solche Klasse.");
                if (string.IsNullOrWhiteSpace(body!.Title)) return Error(400, AcademyErrorCodes.InvalidRequest, "title fehlt.");
                var assignment = new Assignment { Id = state.NextId(), ClassId = cls.Id };
                body.ApplyTo(assignment);
                state.Assignments[assignment.Id] = assignment;
                return Results.Json(state.Info(assignment, Me(ctx)), statusCode: 201);
            }
        });
        authed.MapPatch("assignments/{id:long}", async (HttpContext ctx, long id) =>
        {
            var body = await Body<AssignmentBody>(ctx.Request);
            lock (state)
            {
                if (Teaching(state, ctx, id, out var a) is { } refused) return refused;
                if (string.IsNullOrWhiteSpace(body?.Title)) return Error(400, AcademyErrorCodes.InvalidRequest, "title fehlt.");
                body.ApplyTo(a);
                return Results.Json(state.Info(a, Me(ctx)));
            }
        });
        authed.MapDelete("assignments/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (Teaching(state, ctx, id, out _) is { } refused) return refused;
                if (state.Submissions.Values.Any(s => s.AssignmentId == id))
                    return Error(409, AcademyErrorCodes.HasSubmissions, "Es gibt schon Abgaben; die Aufgabe bleibt.");
                state.Assignments.Remove(id);
                return Results.NoContent();
            }
        });
        authed.MapPut("assignments/{id:long}/template", async (HttpContext ctx, long id, string? name) =>
        {
            var data = await Bytes(ctx.Request);
            var sha = ctx.Request.Headers["X-Content-SHA256"].ToString();
            lock (state)
            {
                if (Teaching(state, ctx, id, out var a) is { } refused) return refused;
                if (ChecksumRefused(sha, data) is { } mismatch) return mismatch;
                (a.TemplateName, a.Template) = (string.IsNullOrWhiteSpace(name) ? "vorlage" : name, data);
                return Results.Json(state.Info(a, Me(ctx)));
            }
        });
        authed.MapPost("assignments/{id:long}/attachments", async (HttpContext ctx, long id, string? name) =>
        {
            var data = await Bytes(ctx.Request);
            lock (state)
            {
                if (Teaching(state, ctx, id, out var a) is { } refused) return refused;
                if (string.IsNullOrWhiteSpace(name)) return Error(400, AcademyErrorCodes.InvalidRequest, "name fehlt.");
                var attachment = new Attachment(state.NextId(), name, data);
                a.Attachments.Add(attachment);
                return Results.Json(attachment.Info(), statusCode: 201);
            }
        });
        authed.MapDelete("assignments/{id:long}/attachments/{aid:long}", (HttpContext ctx, long id, long aid) =>
        {
            lock (state)
            {
                if (Teaching(state, ctx, id, out var a) is { } refused) return refused;
                return a.Attachments.RemoveAll(x => x.Id == aid) > 0
                    ? Results.NoContent()
                    : Error(404, AcademyErrorCodes.NotFound, "Keine solche Anlage.");
            }
        });
        authed.MapGet("assignments/{id:long}/template", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (Member(state, ctx, id, out var a) is { } refused) return refused;
                return a.Template is null ? Error(404, AcademyErrorCodes.NotFound, "Die Aufgabe hat keine Vorlage.") : Content(ctx, a.Template);
            }
        });
        authed.MapGet("assignments/{id:long}/attachments/{aid:long}", (HttpContext ctx, long id, long aid) =>
        {
            lock (state)
            {
                if (Member(state, ctx, id, out var a) is { } refused) return refused;
                return a.Attachments.FirstOrDefault(x => x.Id == aid) is { } attachment
                    ? Content(ctx, attachment.Data)
                    : Error(404, AcademyErrorCodes.NotFound, "Keine solche Anlage.");
            }
        });
        authed.MapPost("assignments/{id:long}/start", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (Member(state, ctx, id, out var a) is { } refused) return refused;
                if (state.WorkingCopy(Me(ctx).Id, id) is { } existing) return Results.Json(existing.Info());
                if (a.Template is null) return Error(409, AcademyErrorCodes.NoTemplate, "Die Aufgabe hat keine Vorlage.");
                return Results.Json(state.NewProject(Me(ctx).Id, a.Title, a.Template, id).Info(), statusCode: 201);
            }
        });
        authed.MapPost("assignments/{id:long}/submission", async (HttpContext ctx, long id) =>
        {
            var version = (await Body<Dictionary<string, int>>(ctx.Request))?.GetValueOrDefault("version");
            lock (state)
            {
                if (Member(state, ctx, id, out var a) is { } refused) return refused;
                var me = Me(ctx);
                if (state.WorkingCopy(me.Id, id) is not { } project)
                    return Error(409, AcademyErrorCodes.NotStarted, "Die Aufgabe wurde noch nicht begonnen.");
                if (state.SubmissionOf(me.Id, id) is not null)
                    return Error(409, AcademyErrorCodes.AlreadySubmitted, "Die Aufgabe ist schon abgegeben.");
                if (version != project.Version) return Conflict(project, "Abgegeben wird nur der letzte Stand.");
                var now = DateTimeOffset.UtcNow;
                var submission = new Submission
                {
                    Id = state.NextId(), AssignmentId = id, Student = me, Project = project, Version = project.Version,
                    Data = project.Data, SubmittedAt = now, Late = a.DueAt < now,
                };
                state.Submissions[submission.Id] = submission;
                project.ReadOnly = true;
                return Results.Json(submission.Info(), statusCode: 201);
            }
        });
        authed.MapGet("assignments/{id:long}/submissions", (HttpContext ctx, long id) =>
        {
            lock (state)
                return Teaching(state, ctx, id, out _) ?? Results.Json(new SubmissionList(
                    state.Submissions.Values.Where(s => s.AssignmentId == id).Select(s => s.Info()).ToList()));
        });
        authed.MapGet("submissions/{id:long}/content", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (!state.Submissions.TryGetValue(id, out var s)
                    || (s.Student.Id != Me(ctx).Id && Teaching(state, ctx, s.AssignmentId, out _) is not null))
                    return Error(404, AcademyErrorCodes.NotFound, "Keine solche Abgabe.");
                return Content(ctx, s.Data, s.Version);
            }
        });
        authed.MapPut("submissions/{id:long}/grade", async (HttpContext ctx, long id) =>
        {
            var body = await Body<Dictionary<string, string?>>(ctx.Request);
            lock (state)
            {
                if (Graded(state, ctx, id, out var s) is { } refused) return refused;
                (s.Grade, s.Feedback, s.GradedAt) = (body?.GetValueOrDefault("grade"), body?.GetValueOrDefault("feedback"), DateTimeOffset.UtcNow);
                return Results.Json(s.Info());
            }
        });
        authed.MapDelete("submissions/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (Graded(state, ctx, id, out var s) is { } refused) return refused;
                state.Submissions.Remove(id);
                s.Project.ReadOnly = false;
                return Results.NoContent();
            }
        });
    }

    /// <summary>A check that refuses a student on a teacher's endpoint.</summary>
    private static IResult? NotTeacher(HttpContext ctx) => Me(ctx).Role == AccountRoles.Teacher
        ? null
        : Error(403, AcademyErrorCodes.Forbidden, "Nur für Lehrkräfte.");

    /// <summary>An assignment of the signing-in teacher's classes.</summary>
    private static IResult? Teaching(State state, HttpContext ctx, long id, out Assignment assignment)
    {
        assignment = null!;
        if (NotTeacher(ctx) is { } refused) return refused;
        if (state.Assignments.TryGetValue(id, out assignment!) && state.Class(assignment).TeacherId == Me(ctx).Id) return null;
        return Error(404, AcademyErrorCodes.NotFound, "Keine solche Aufgabe.");
    }

    /// <summary>An assignment of a class that the signed-in account teaches or attends.</summary>
    private static IResult? Member(State state, HttpContext ctx, long id, out Assignment assignment)
    {
        if (state.Assignments.TryGetValue(id, out assignment!) && state.Attends(assignment, Me(ctx).Id)) return null;
        return Error(404, AcademyErrorCodes.NotFound, "Keine solche Aufgabe.");
    }

    /// <summary>A submission to an assignment of the signed-in teacher.</summary>
    private static IResult? Graded(State state, HttpContext ctx, long id, out Submission submission)
    {
        if (NotTeacher(ctx) is { } refused) { submission = null!; return refused; }
        if (state.Submissions.TryGetValue(id, out submission!) && Teaching(state, ctx, submission.AssignmentId, out _) is null) return null;
        return Error(404, AcademyErrorCodes.NotFound, "Keine solche Abgabe.");
    }

    /// <summary>A new project may be tied only to an assignment of the student's class, and only once.</summary>
    private static IResult? StartCheck(State state, SeedAccount me, long assignmentId)
    {
        if (!state.Assignments.TryGetValue(assignmentId, out var a) || !state.Class(a).StudentIds.Contains(me.Id))
            return Error(404, AcademyErrorCodes.NotFound, "Keine solche Aufgabe.");
        return state.WorkingCopy(me.Id, assignmentId) is null
            ? null
            : Error(409, AcademyErrorCodes.AlreadyStarted, "Die Aufgabe hat schon eine Arbeitskopie.");
    }

    private sealed record AssignmentBody(long? ClassId, string? Title, string? Description, DateTimeOffset? DueAt, string? GradingNotes)
    {
        public void ApplyTo(Assignment a) =>
            (a.Title, a.Description, a.DueAt, a.GradingNotes) = (Title!, Description ?? "", DueAt, GradingNotes ?? "");
    }

    internal sealed class Assignment
    {
        public long Id, ClassId;
        public string Title = "", Description = "", GradingNotes = "";
        public DateTimeOffset? DueAt;
        public string? TemplateName;
        public byte[]? Template;
        public List<Attachment> Attachments = [];
    }

    internal sealed record Attachment(long Id, string Name, byte[] Data)
    {
        public AttachmentInfo Info() => new(Id, Name, Data.Length, "application/octet-stream", AcademyClient.Sha256Hex(Data));
    }

    internal sealed class Submission
    {
        public long Id, AssignmentId;
        public SeedAccount Student = null!;
        public Project Project = null!;
        public int Version;
        public byte[] Data = [];
        public DateTimeOffset SubmittedAt;
        public bool Late;
        public string? Grade, Feedback;
        public DateTimeOffset? GradedAt;

        public SubmissionInfo Info() => new(Id, SubmittedAt, Version, AcademyClient.Sha256Hex(Data), Late, Grade, Feedback,
            GradedAt, new StudentInfo(Student.Id, Student.DisplayName));
    }

    internal sealed partial class State
    {
        public Dictionary<long, Assignment> Assignments { get; } = [];
        public Dictionary<long, Submission> Submissions { get; } = [];

        public SeedClass Class(Assignment a) => Seed.Classes.First(c => c.Id == a.ClassId);

        /// <summary>Whether the account teaches or attends the assignment's class.</summary>
        public bool Attends(Assignment a, long accountId) =>
            Class(a).TeacherId == accountId || Class(a).StudentIds.Contains(accountId);

        public Project? WorkingCopy(long studentId, long assignmentId) =>
            Projects.Values.FirstOrDefault(p => p.OwnerId == studentId && p.AssignmentId == assignmentId);

        public Submission? SubmissionOf(long studentId, long assignmentId) =>
            Submissions.Values.FirstOrDefault(s => s.Student.Id == studentId && s.AssignmentId == assignmentId);

        /// <summary>A teacher's view (status teaching, counts) or a student's (own status, project and submission).</summary>
        public AssignmentInfo Info(Assignment a, SeedAccount me)
        {
            var cls = Class(a);
            var attachments = a.Attachments.Select(x => x.Info()).ToList();
            var info = new AssignmentInfo(a.Id, a.Title, a.Description, new ClassInfo(cls.Id, cls.Name), a.DueAt,
                a.Template is not null, AssignmentStatuses.Teaching, null, null, Attachments: attachments);
            if (cls.TeacherId == me.Id)
            {
                var submissions = Submissions.Values.Where(s => s.AssignmentId == a.Id).ToList();
                return info with
                {
                    StudentCount = cls.StudentIds.Length, SubmissionCount = submissions.Count,
                    UngradedCount = submissions.Count(s => s.Grade is null),
                    StartedCount = Projects.Values.Count(p => p.AssignmentId == a.Id), GradingNotes = a.GradingNotes,
                    Template = a.Template is null ? null : new TemplateInfo(a.TemplateName!, a.Template.Length, AcademyClient.Sha256Hex(a.Template)),
                };
            }
            var project = WorkingCopy(me.Id, a.Id);
            var submission = SubmissionOf(me.Id, a.Id);
            var status = submission is not null
                ? submission.Grade is null ? AssignmentStatuses.Submitted : AssignmentStatuses.Graded
                : project is null ? AssignmentStatuses.Open : AssignmentStatuses.InProgress;
            return info with { Status = status, ProjectId = project?.Id, Submission = submission?.Info() };
        }
    }
}
