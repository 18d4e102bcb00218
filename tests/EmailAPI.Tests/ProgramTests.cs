/*
 * Checks argument handling and the path taken when no server answers, by reading what the program
 * prints and the log it leaves in its temp folder. SendGridTests reuses Run and FreePort for its
 * own runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EmailAPI.Tests
{
    // Runs the built EmailAPI.dll as a process, each run with a temp folder of its own.
    public class ProgramTests
    {
        public static (String output, String log) Run(String host, params String[] args)
        {
            // A fresh folder per run, passed as TMPDIR, means a log left by one run cannot show up
            // in another.
            String temp = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EmailAPI.dll"));
            foreach (String arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["TMPDIR"] = temp;
            // Points the program's SendGrid requests at the given host instead of the public API.
            start.Environment["SENDGRID_HOST"] = host;
            using Process process = Process.Start(start);
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe.
            String output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            String log = Path.Combine(temp, "\\jallenor\\emailresult.log");
            // A null log means the run wrote no log file.
            return (output, File.Exists(log) ? File.ReadAllText(log) : null);
        }

        // A loopback port that nothing listens on.
        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port; stopping the listener leaves it unbound, so
            // connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void FewerThanThreeArgumentsPrintTheUsage()
        {
            // Only two arguments are given, one short of the three required.
            var (output, log) = Run(null, "sendgrid", "KEY");
            Assert.StartsWith("EmailAPI 1.01 usage:", output);
            Assert.Null(log);
        }

        [Fact]
        public void AnotherProviderIsUnknown()
        {
            Assert.Equal("unknown provider:other\n", Run(null, "other", "KEY", "STATUS").output);
        }

        [Fact]
        public void StatusWithoutServerLogsAndPrintsTheProblem()
        {
            var (output, log) = Run("http://127.0.0.1:" + FreePort(), "sendgrid", "KEY", "STATUS", "a@example.com");
            Assert.StartsWith("Problem contacting server\tProblem\t-\t", output);
            Assert.Contains("Connection refused", output);
            // The log text equals the printed row exactly; no "Results:" header is printed on this
            // path.
            Assert.Equal(output, log);
        }
    }
}
