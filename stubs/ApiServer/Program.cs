// Stand-in for the backend server. Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
await ApiServer.StandInServer.Build(args).RunAsync();
