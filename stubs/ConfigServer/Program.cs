// Stand-in for the remote configuration server that KortexConfigurationService and
// OrionConfigurationService talk to, which can't be had here. Start it with
//   dotnet run --project stubs/ConfigServer -- --urls http://127.0.0.1:5080 --clientSecret S
//     --configFile settings.json --jwtSecret K --issuer I
using TorroZo.Stubs.ConfigServer;

ConfigServer.Build(args).Run();
