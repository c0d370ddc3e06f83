using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using jalrobex.ExportTool.Domain;
using jalrobex.Middleware.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalrobex.ExportTool.Tests
{
    // Starts the middleware stand-in on a free port for the tests of a class.
    public class MiddlewareFixture : IDisposable
    {
        public readonly Guid CashBoxId = Guid.NewGuid();
        public const string AccessToken = "token";
        public readonly string Url;
        private readonly MiddlewareStandIn _standIn;

        public MiddlewareFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://localhost:{port}/";
            _standIn = new MiddlewareStandIn(port, CashBoxId.ToString(), AccessToken);
            _standIn.Start();
        }

        public MiddlewareCommunicationProvider Provider(string format = "json")
        {
            return new MiddlewareCommunicationProvider(Url, CashBoxId, AccessToken, format);
        }

        // Runs the program as the README starts it, in a terminal (script) so that its key presses
        // can be typed too; returns its exit code and what the terminal showed.
        public (int, string) RunProgram(string input, string arguments = null)
        {
            var command = $"dotnet jalrobex.ExportTool.dll {arguments ?? $"--url {Url} --cashboxid {CashBoxId} --accesstoken {AccessToken}"}";
            var start = new ProcessStartInfo("script", $"-qec \"{command}\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // The terminal type fixes the colour codes the program writes.
            start.Environment["TERM"] = "xterm";
            using var process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        public static string Capture(Action action)
        {
            var writer = new StringWriter();
            var console = Console.Out;
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(console); }
            return writer.ToString();
        }

        public void Dispose()
        {
            _standIn.Stop();
        }
    }
}
