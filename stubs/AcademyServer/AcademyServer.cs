// Academy server stand-in: a small working replacement of the Academy platform's server, which
// can't be had here. ASP.NET Core minimal API under /api/v1/, state in memory, accounts,
// organisation and classes from seed.json beside it. It is a licence server's replacement, so its
// licence lease always refuses: no token is ever signed.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalrezo.Academy.Stub;

public sealed record SeedAccount(long Id, string Login, string Password, string DisplayName, string Role);

public sealed record SeedClass(long Id, string Name, long TeacherId, long[] StudentIds);

public sealed record Seed(OrganisationInfo Organisation, SeedAccount[] Accounts, SeedClass[] Classes)
{
    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllBytes(path), AcademyServer.Json)!;
}

public static partial class AcademyServer
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly string[] LogoFiles = ["light.png", "dark.png", "app.png"];

    /// <summary>Builds the server; start it with Run or StartAsync. Settings: --urls, --Seed FILE.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy;
            o.SerializerOptions.DefaultIgnoreCondition = Json.DefaultIgnoreCondition;
        });
        var app = builder.Build();
        var state = new State(Seed.Load(app.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));

        var api = app.MapGroup("/api/v1");
        api.MapGet("status", () => new AcademyStatus(true, 1, DateTimeOffset.UtcNow, new LeaseTimings(60, 180, 86400)));
        api.MapPost("session", async (HttpRequest req) =>
        {
            var body = await Body<LoginRequest>(req);
            if (body?.Login is null || body.Password is null || body.Device?.Id is null)
                return Error(400, AcademyErrorCodes.InvalidRequest, "login, password und device sind Pflicht.");
            lock (state)
            {
                var account = state.Seed.Accounts.FirstOrDefault(a => a.Login == body.Login && a.Password == body.Password);
                if (account is null)
                    return Error(401, AcademyErrorCodes.InvalidCredentials, "Anmeldename oder Passwort falsch.");
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                state.Sessions[token] = (account, DateTimeOffset.UtcNow.AddDays(30));
                return Results.Json(state.Session(token, req), statusCode: 201);
            }
        });
        api.MapGet("organisation/logo/{file}", (string file) =>
            LogoFiles.Contains(file)
                ? Results.File(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "logos", file)), "image/png")
                : Error(404, AcademyErrorCodes.NotFound, "Kein solches Logo."));

        // Everything below needs the session's Bearer token.
        var authed = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            lock (state)
            {
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
                    || !state.Sessions.TryGetValue(header[7..], out var session) || session.Expires < DateTimeOffset.UtcNow)
                    return Error(401, AcademyErrorCodes.Unauthorized, "Keine gültige Sitzung.");
                ctx.HttpContext.Items[typeof(SeedAccount)] = session.Account;
                ctx.HttpContext.Items[typeof(string)] = header[7..];
            }
            return await next(ctx);
        });

        authed.MapGet("session", (HttpContext ctx) =>
        {
            lock (state) return Results.Json(state.Session((string)ctx.Items[typeof(string)]!, ctx.Request));
        });
        authed.MapDelete("session", (HttpContext ctx) =>
        {
            lock (state) state.Sessions.Remove((string)ctx.Items[typeof(string)]!);
            return Results.NoContent();
        });

        authed.MapPost("lease", () => Error(403, AcademyErrorCodes.NoQuota,
            "Diese Organisation hat kein Lizenzkontingent für Zalrezo."));
        authed.MapPost("lease/{id:long}/heartbeat", (long id) => Error(404, AcademyErrorCodes.NotFound, "Kein solches Lease."));
        authed.MapDelete("lease/{id:long}", (long id) => Error(404, AcademyErrorCodes.NotFound, "Kein solches Lease."));

        authed.MapPost("zustimmung", async (HttpContext ctx) =>
        {
            var body = await Body<Dictionary<string, string?>>(ctx.Request);
            if (body is null || string.IsNullOrEmpty(body.GetValueOrDefault("contract_version")))
                return Error(400, AcademyErrorCodes.InvalidRequest, "contract_version fehlt.");
            lock (state) state.Consents[Me(ctx).Id] = body;
            return Results.NoContent();
        });

        MapProjects(authed, state);
        MapAssignments(authed, state);
        return app;
    }

    private static void MapProjects(RouteGroupBuilder authed, State state)
    {
        authed.MapGet("projects", (HttpContext ctx) =>
        {
            lock (state)
                return Results.Json(new ProjectList(state.Projects.Values.Where(p => p.OwnerId == Me(ctx).Id)
                    .Select(p => p.Info()).ToList()));
        });
        authed.MapPost("projects", async (HttpContext ctx, string? name, long? assignment_id) =>
        {
            var data = await Bytes(ctx.Request);
            if (string.IsNullOrWhiteSpace(name))
                return Error(400, AcademyErrorCodes.InvalidRequest, "name fehlt.");
            lock (state)
            {
                if (assignment_id is { } aid && StartCheck(state, Me(ctx), aid) is { } refused) return refused;
                var project = state.NewProject(Me(ctx).Id, name, data, assignment_id);
                return Results.Json(project.Info(), statusCode: 201);
            }
        });
        authed.MapGet("projects/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state) return Own(state, ctx, id, out var p) ?? Results.Json(p.Info());
        });
        authed.MapGet("projects/{id:long}/content", (HttpContext ctx, long id) =>
        {
            lock (state) return Own(state, ctx, id, out var p) ?? Content(ctx, p.Data, p.Version);
        });
        authed.MapPut("projects/{id:long}/content", async (HttpContext ctx, long id) =>
        {
            var data = await Bytes(ctx.Request);
            var ifMatch = ctx.Request.Headers.IfMatch.ToString().Trim('"');
            var sha = ctx.Request.Headers["X-Content-SHA256"].ToString();
            lock (state)
            {
                if (Own(state, ctx, id, out var p) is { } missing) return missing;
                if (!int.TryParse(ifMatch, out var baseVersion))
                    return Error(428, AcademyErrorCodes.PreconditionRequired, "If-Match mit der Basisversion fehlt.");
                if (p.ReadOnly) return Error(403, AcademyErrorCodes.ReadOnly, "Das Projekt ist schreibgeschützt.");
                if (baseVersion != p.Version) return Conflict(p, "Das Projekt wurde inzwischen geändert.");
                if (ChecksumRefused(sha, data) is { } mismatch) return mismatch;
                p.Data = data;
                p.Version++;
                p.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(p.Info());
            }
        });
        authed.MapPatch("projects/{id:long}", async (HttpContext ctx, long id) =>
        {
            var name = (await Body<Dictionary<string, string?>>(ctx.Request))?.GetValueOrDefault("name");
            lock (state)
            {
                if (Own(state, ctx, id, out var p) is { } missing) return missing;
                if (string.IsNullOrWhiteSpace(name)) return Error(400, AcademyErrorCodes.InvalidRequest, "name fehlt.");
                p.Name = name;
                p.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(p.Info());
            }
        });
        authed.MapDelete("projects/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state)
            {
                if (Own(state, ctx, id, out _) is { } missing) return missing;
                state.Projects.Remove(id);
                return Results.NoContent();
            }
        });
    }

    /// <summary>The signed-in account's project, else a 404 for an unknown or another account's one.</summary>
    private static IResult? Own(State state, HttpContext ctx, long id, out Project project)
    {
        if (state.Projects.TryGetValue(id, out project!) && project.OwnerId == Me(ctx).Id) return null;
        return Error(404, AcademyErrorCodes.NotFound, "Kein solches Projekt.");
    }

    private static SeedAccount Me(HttpContext ctx) => (SeedAccount)ctx.Items[typeof(SeedAccount)]!;

    private static IResult Content(HttpContext ctx, byte[] data, int? version = null)
    {
        if (version is not null) ctx.Response.Headers.ETag = $"\"{version}\"";
        ctx.Response.Headers["X-Content-SHA256"] = AcademyClient.Sha256Hex(data);
        return Results.Bytes(data, "application/octet-stream");
    }

    private static IResult Conflict(Project p, string message) => Error(412, AcademyErrorCodes.VersionConflict, message,
        new() { ["server_version"] = p.Version, ["server_updated_at"] = p.UpdatedAt });

    /// <summary>A sent X-Content-SHA256 that doesn't fit the bytes.</summary>
    private static IResult? ChecksumRefused(string sha, byte[] data) =>
        sha.Length > 0 && !sha.Equals(AcademyClient.Sha256Hex(data), StringComparison.OrdinalIgnoreCase)
            ? Error(400, AcademyErrorCodes.ChecksumMismatch, "Die Prüfsumme passt nicht zum Inhalt.")
            : null;

    private static IResult Error(int status, string error, string message, Dictionary<string, object?>? extra = null)
    {
        var body = new Dictionary<string, object?>(extra ?? []) { ["error"] = error, ["message"] = message };
        return Results.Json(body, Json, statusCode: status);
    }

    private static async Task<T?> Body<T>(HttpRequest req)
    {
        try { return await JsonSerializer.DeserializeAsync<T>(req.Body, Json); }
        catch (JsonException) { return default; }
    }

    private static async Task<byte[]> Bytes(HttpRequest req)
    {
        using var buffer = new MemoryStream();
        await req.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private sealed record LoginRequest(string? Login, string? Password, DeviceInfo? Device);

    internal sealed class Project
    {
        public long Id, OwnerId;
        public long? AssignmentId;
        public string Name = "";
        public int Version = 1;
        public byte[] Data = [];
        public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
        public bool ReadOnly;

        public ProjectInfo Info() =>
            new(Id, Name, Version, Data.Length, AcademyClient.Sha256Hex(Data), UpdatedAt, AssignmentId, ReadOnly);
    }

    /// <summary>The server's whole state; callers lock it.</summary>
    internal sealed partial class State(Seed seed)
    {
        public Seed Seed { get; } = seed;
        public Dictionary<string, (SeedAccount Account, DateTimeOffset Expires)> Sessions { get; } = [];
        public Dictionary<long, Dictionary<string, string?>> Consents { get; } = [];
        public Dictionary<long, Project> Projects { get; } = [];
        private long _nextId;

        public long NextId() => ++_nextId;

        public Project NewProject(long ownerId, string name, byte[] data, long? assignmentId)
        {
            var project = new Project { Id = NextId(), OwnerId = ownerId, Name = name, Data = data, AssignmentId = assignmentId };
            Projects[project.Id] = project;
            return project;
        }

        public SessionInfo Session(string token, HttpRequest req)
        {
            var (account, expires) = Sessions[token];
            var logos = $"{req.Scheme}://{req.Host}/api/v1/organisation/logo/";
            var organisation = Seed.Organisation with
            {
                Logo = new OrganisationLogo(logos + "light.png", logos + "dark.png", "1", logos + "app.png"),
            };
            return new SessionInfo(token, expires, new AccountInfo(account.Id, account.DisplayName, account.Role, organisation));
        }
    }
}
