/*
 * Checks STATUS, REMOVE and UNSUBSCRIBES end to end against SendGridServer.dll, seeded from a JSON
 * file. A Server lives for a whole test, so a REMOVE changes what later runs in the same test see.
 * Expected times come from Time, which formats them the same way the program's output shows them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EmailAPI.Tests
{
    // Runs each command as a process against the stand-in server, started on a free loopback port.
    public class SendGridTests
    {
        const String Data = @"{
            'bounces': [ { 'email': 'all@example.com', 'created': 86400, 'reason': 'mailbox full' } ],
            'blocks': [ { 'email': 'all@example.com', 'created': 172800, 'reason': 'blocked' } ],
            'invalid_emails': [ { 'email': 'all@example.com', 'created': 259200, 'reason': 'no domain' } ],
            'spam_reports': [ { 'email': 'all@example.com', 'created': 345600, 'ip': '192.0.2.1' } ],
            'unsubscribes': [ { 'email': 'all@example.com', 'created': 432000, 'group_id': 7 },
                              { 'email': 'gone@example.com', 'created': 518400, 'group_id': 8 } ] }";

        /// <summary>
        /// All five lists empty.
        /// </summary>
        const String Empty = "{ 'bounces': [], 'blocks': [], 'invalid_emails': [], 'spam_reports': [], 'unsubscribes': [] }";

        /// <summary>
        /// Matches the leading columns of a problem row, with any non-empty third column; the
        /// message follows it.
        /// </summary>
        const String Problem = "Problem contacting server\tProblem\t[^\t]+\t";

        sealed class Server : IDisposable
        {
            public readonly String host;
            readonly Process process;

            public Server(String data)
            {
                String file = Path.GetTempFileName();
                // The constants use single quotes; swapping them for double quotes makes valid
                // JSON.
                File.WriteAllText(file, data.Replace('\'', '"'));
                int port = ProgramTests.FreePort();
                // Arguments are the port, the key the server accepts (other keys get
                // Unauthorized), and the data file.
                process = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "SendGridServer.dll"), port.ToString(), "KEY", file });
                host = "http://127.0.0.1:" + port;
                // Connects every 100 ms; once tries reaches 100 the filter no longer catches, so a
                // server not listening after about ten seconds fails the test.
                for (int tries = 0; ; tries++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Dispose();
                        return;
                    }
                    catch (SocketException) when (tries < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            public void Dispose()
            {
                // Killing the process ends the server and its state when the test's using block
                // ends.
                process.Kill();
            }
        }

        static String Time(int created)
        {
            // For example, 86400 gives one day after the epoch, converted to local time in the
            // default format.
            return DateTimeOffset.FromUnixTimeSeconds(created).LocalDateTime.ToString();
        }

        [Fact]
        public void StatusListsARowForEachList()
        {
            using var server = new Server(Data);
            var (output, log) = ProgramTests.Run(server.host, "sendgrid", "KEY", "STATUS", "all@example.com");
            // Invalid and Unsubscribed rows show "-" for the time although the data holds created
            // values; spam rows show the ip after "OK-".
            String rows = "all@example.com\tBounced\t" + Time(86400) + "\tOK-mailbox full\n"
                + "all@example.com\tBlocked\t" + Time(172800) + "\tOK-blocked\n"
                + "all@example.com\tInvalid\t-\tOK-no domain\n"
                + "all@example.com\tSpam\t" + Time(345600) + "\tOK-192.0.2.1\n"
                + "all@example.com\tUnsubscribed\t-\tOK\n";
            // stdout wraps the rows in a "Results:" header and a closing blank line, while the log
            // holds only the rows.
            Assert.Equal("Results:\n\n" + rows + "\n", output);
            Assert.Equal(rows, log);
        }

        [Fact]
        public void StatusOfAnAddressOnNoListOrWithAWrongKeyGivesProblems()
        {
            using var server = new Server(Data);
            String output = ProgramTests.Run(server.host, "sendgrid", "KEY", "STATUS", "none@example.com").output;
            Assert.Matches("^Results:\n\n" + Problem + "The email has not been sent yet\n\n$", output);
            output = ProgramTests.Run(server.host, "sendgrid", "WRONG", "STATUS", "all@example.com").output;
            // A wrong key yields five Unauthorized rows, one for each row a valid key gives above.
            Assert.Matches("^Results:\n\n(" + Problem + "Unauthorized\n){5}\n$", output);
        }

        [Fact]
        public void RemoveTakesTheAddressOffTheUnsubscribes()
        {
            using var server = new Server(Data);
            String output = ProgramTests.Run(server.host, "sendgrid", "KEY", "REMOVE", "gone@example.com").output;
            Assert.Equal("Results:\n\ngone@example.com\tUnsubscribe\t-\tDeleted from the unssubscribres list\n\n", output);
            output = ProgramTests.Run(server.host, "sendgrid", "KEY", "REMOVE", "gone@example.com").output;
            // The server kept the earlier deletion, so the second REMOVE gets NotFound; only the
            // start of the following message is checked.
            Assert.Matches("^Results:\n\n" + Problem + "NotFound\n" + Problem + "Email not found in ", output);
            output = ProgramTests.Run(server.host, "sendgrid", "KEY", "UNSUBSCRIBES").output;
            Assert.Equal("Results:\n\nall@example.com\tUnsubscribe\t" + Time(432000) + "\t#:7\n\n", output);
        }

        [Fact]
        public void UnsubscribesListsEachUnsubscriber()
        {
            using (var server = new Server(Data))
            {
                String output = ProgramTests.Run(server.host, "sendgrid", "KEY", "UNSUBSCRIBES").output;
                Assert.Equal("Results:\n\nall@example.com\tUnsubscribe\t" + Time(432000) + "\t#:7\n"
                    + "gone@example.com\tUnsubscribe\t" + Time(518400) + "\t#:8\n\n", output);
            }
            using (var server = new Server(Empty))
            {
                String output = ProgramTests.Run(server.host, "sendgrid", "KEY", "UNSUBSCRIBES").output;
                // An empty list gives a problem row, not an empty result block.
                Assert.Matches("^Results:\n\n" + Problem + "No unssubscribres\n\n$", output);
                output = ProgramTests.Run(server.host, "sendgrid", "WRONG", "UNSUBSCRIBES").output;
                Assert.Matches("^Results:\n\n" + Problem + "Unauthorized\n\n$", output);
            }
        }
    }
}
