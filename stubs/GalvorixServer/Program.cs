// Stands in for the program's own servers, which can't be had here. Starts the local server:
//   dotnet run --project stubs/GalvorixServer -- --urls http://localhost:5080
// (or ASPNETCORE_URLS); only loopback addresses are accepted.
await GalvorixServer.LocalServer.Build(args).RunAsync();
