// Starts the Academy server stand-in (see AcademyServer.cs), e.g. with --urls http://127.0.0.1:5080.
Zalrezo.Academy.Stub.AcademyServer.Create(args).Run();
