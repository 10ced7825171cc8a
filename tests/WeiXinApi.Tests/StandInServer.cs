/*
 * The constructor returns only once the server answers, so every test built on this fixture can
 * call it at once. AppId and Secret are read from the same settings file the server loads, so the
 * token call succeeds. WEIXIN_API_HOST is left pointing at the server for the whole test run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace WeiXinApi.Tests
{
    /// <summary>
    /// Starts the stand-in server stubs/WeiXinServer (copied beside the tests by the project reference) on a free
    /// loopback port, points WEIXIN_API_HOST at it, and stops it at the end.
    /// </summary>
    public class StandInServer : IDisposable
    {
        readonly Process process;
        public string Host { get; }
        public string AppId { get; }
        public string Secret { get; }

        public StandInServer()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped before the
            // server starts, so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Host = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dir = AppContext.BaseDirectory;
            // The server runs with this directory as its working directory and loads this
            // appsettings.json, so these values match the account it accepts.
            JsonNode account = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.json")))["Account"];
            AppId = (string)account["AppId"];
            Secret = (string)account["Secret"];
            process = Process.Start(new ProcessStartInfo("dotnet", "WeiXinServer.dll --urls " + Host) { WorkingDirectory = dir, RedirectStandardOutput = true });
            // Must be set before the tests build any WeiUrlConfig, because a config reads the
            // variable when it is constructed.
            Environment.SetEnvironmentVariable("WEIXIN_API_HOST", Host);
            using var client = new HttpClient();
            // Polls every 200 ms. Without a token, getticket gets an errcode 40001 reply, which
            // still counts as up, since only a failed connection throws. After 150 retries, about
            // 30 s, the filter stops catching and the AggregateException escapes the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    client.GetStringAsync(Host + "/cgi-bin/ticket/getticket").Wait();
                    return;
                }
                catch (AggregateException) when (i < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started by dotnet.
            process.Kill(true);
        }
    }
}
