/*
 * Runs the Academy client against a server given on the command line. It checks status, signs in
 * and keeps the token in a SessionStore, prints the organisation and its logo, and starts a lease
 * that is disposed right after. It then uploads or saves the project file. Wrong argument counts
 * exit with 2, an AcademyApiException or AcademyOfflineException with 1.
 */
using Zalrezo.Academy;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: dotnet run --project 002_ZalrezoAcademy/example -- BASEURL LOGIN PASSWORD PROJECTFILE");
    return 2;
}
var (baseUrl, login, password, projectFile) = (args[0], args[1], args[2], args[3]);
var device = new DeviceInfo("example-" + Environment.MachineName, Environment.MachineName);
using var client = new AcademyClient(baseUrl, "example");
try
{
    var status = await client.GetStatusAsync();
    Console.WriteLine($"server      ok={status?.Ok} api={status?.Api} time={status?.ServerTime:O}");

    var session = await client.LoginAsync(login, password, device);
    var store = new SessionStore();
    store.Save(session.Token);
    Console.WriteLine($"signed in   {session.Account.DisplayName} ({session.Account.Role}), token kept in {store.FilePath}");
    var organisation = session.Account.Organisation;
    Console.WriteLine($"organisation {organisation.Name} colour {organisation.Color}");
    // The logo is requested only when the organisation names one, and printed only when the call
    // gives a non-null result.
    if (organisation.Logo is not null && await client.GetOrganisationLogoAsync(organisation.Logo) is { } logo)
        Console.WriteLine($"logo        {logo.Data.Length} bytes, for dark background: {logo.ForDarkBackground}");

    await using (var lease = new LeaseManager(client, device))
    {
        var leaseStatus = await lease.StartAsync();
        Console.WriteLine($"lease       {leaseStatus.State} ({leaseStatus.Reason}: {leaseStatus.Message})");
    }

    var sync = new ProjectSync(client);
    // A file with no stored link is uploaded as a new project named after the file without its
    // extension; otherwise SaveAsync is used.
    var link = ProjectSync.LoadLink(projectFile) is null
        ? await sync.UploadNewAsync(projectFile, Path.GetFileNameWithoutExtension(projectFile))
        : await sync.SaveAsync(projectFile);
    Console.WriteLine($"project     {link.Name} #{link.ProjectId} version {link.Version} sha256 {link.Sha256}");
    return 0;
}
catch (Exception ex) when (ex is AcademyApiException or AcademyOfflineException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
