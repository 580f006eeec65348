// Starts the stand-in RENDAREN server (see StandInServer.cs):
//   RendarenServer.exe [--port 8765] [--data DIR] [--token TOKEN]
// and prints the join code for the collector. The agents' policy is read from <data>/policy.json.
using RENDAREN.Server.StandIn;

var port = 8765;
var data = "rendaren-server";
var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--token": token = args[i + 1]; break;
    }
}
using var server = new StandInServer(data, port, token);
server.Start();
Console.WriteLine($"Stand-in RENDAREN server on {server.Url}/ (data in {Path.GetFullPath(data)}); tasks go in {server.TaskDirectory}, the agents' policy in {server.PolicyFile}.");
Console.WriteLine("Join code: " + server.JoinCode);
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
