// Stand-in for the licence server, which this project cannot reach. It listens on loopback and
// refuses every request: each answer is {"valid": false} with its own refusal message. It always
// refuses. Start: dotnet run stubs/LicenseServer.cs [port or http://address:port/]
// and point the program at it with LICENSE_SERVER_URL (default http://127.0.0.1:5080/).
using System;
using System.Net;
using System.Text;

string prefix = args.Length == 0 ? "http://127.0.0.1:5080/"
    : int.TryParse(args[0], out int port) ? $"http://127.0.0.1:{port}/" : args[0];
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licence server stand-in refusing every request on {prefix}");
byte[] refusal = Encoding.UTF8.GetBytes("{\"valid\":false,\"message\":\"Refused: this is the licence server stand-in, which accepts no licence.\"}");
while (true)
{
    var context = listener.GetContext();
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(refusal);
    context.Response.Close();
}
