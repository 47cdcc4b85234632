// STAND-IN for the WelroRo relay server, which is another program and not part of this project.
// Usage: dotnet run --project stubs/RelayStandIn -- [--port 8080] [--private] [--invitation CODE]...
//        [--provisioner ID,ENC_KEY_B64,SIGN_KEY_B64]...
// It listens on 127.0.0.1 only; see RelayServer.cs for what it does.
var server = await RelayStandIn.RelayServer.StartAsync(RelayStandIn.RelayOptions.Parse(args));
Console.WriteLine($"relay stand-in listening on {server.Url}");
await server.WaitForShutdownAsync();
