// Starts the local stand-ins for the outside hosts this machine cannot reach (see StubHost).
// Example: dotnet run --project stubs -- --urls http://127.0.0.1:5080
using HaritaLead.Stubs;

var app = StubHost.Build(args);
app.Run();
