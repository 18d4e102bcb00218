/*
 * Runs a command-line tool that takes a provider, API key, command and optional email, sends the
 * command to SendGridClient calls and turns each response into rows of the shared static Results
 * list. Main creates Results and a log writer first, then blocks on the chosen async handler. Each
 * handler either replaces Results with response data or appends a problem row through problem().
 * Main then prints each row tab-separated to the console and writes the same line to a log file
 * under the temp directory, or writes a single problem line if the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.IO;

namespace EmailAPI

{
    partial class Program
    {
        /// <summary>
        /// Shared output of every handler. Main must create it before a handler runs, because
        /// problem() appends to it rather than creating it.
        /// </summary>
        static List<result> Results;
        /// <summary>
        /// Appended directly to Path.GetTempPath() in Main to form the log file path.
        /// </summary>
        static String resultfile = "\\jallenor\\emailresult.log";
        static void Main(string[] args)
        {
            string msg = "";
            // Provider, key and command are required, while the email argument is optional and
            // becomes an empty string when absent.
            if (args.Count() > 2)
            {
                string provider = args[0];
                string apiKey = args[1];
                string command = args[2];
                string email = args.Length > 3 ? args[3] : "";
                Results = new List<result>();
                StreamWriter writer = new StreamWriter(Path.GetTempPath() + resultfile);

                try
                {
                    if (provider.ToLower() == "sendgrid")
                    {
                        // Commands are matched case-sensitively, unlike the provider. An
                        // unrecognized command leaves Results empty, so only the header is
                        // printed.
                        if (command == "STATUS")
                            GetResults(apiKey, email).Wait();
                        else if (command == "REMOVE")
                            RemoveUnsubscriber(apiKey, email).Wait();
                        else if (command == "UNSUBSCRIBES")
                            Unsubscribes(apiKey).Wait();
                    }
                    else
                    {
                        msg = "unknown provider:" + provider;
                    }
                    //-- print summary --
                    if (String.IsNullOrEmpty(msg))
                    {
                        // Skipped for an unknown provider, whose message is printed by the final
                        // WriteLine instead.
                        Console.WriteLine("Results:\n");
                        foreach (result r in Results)
                        {
                            Console.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}", r.email, r.type, r.time, r.message));
                            writer.WriteLine(String.Format("{0}\t{1}\t{2}\t{3}", r.email, r.type, r.time, r.message));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Wait() wraps task failures in an AggregateException, so the inner
                    // exception's message usually carries the cause. The line follows a problem
                    // row's tab-separated columns.
                    msg = "Problem contacting server\tProblem\t-\t" 
                        + e.Message + ":" 
                        + e.InnerException?.Message;
                    writer.WriteLine(msg);
                }
                finally
                {
                    // Closing in finally flushes the log even when the request throws.
                    writer.Close();
                }
            }
            else
            {
                msg = "EmailAPI 1.01 usage:\nEmailAPI provider apikey command email\n\tcommand: STATUS, REMOVE, UNSUBSCRIBES\n";
            }

            Console.WriteLine(msg);
        }
        static async Task GetResults(String apiKey, String email)
        {
            var response = await SendGridClient.GetEmailResult(apiKey, email);
            if (string.IsNullOrEmpty(response.error))
            {
                // Takes the rows of the first entry only. An empty list means nothing has been
                // recorded for that address yet.
                Results = response.results[0].results;
                if (Results.Count() == 0)
                {
                    problem("The email has not been sent yet");
                }
            }
            else
            {
                problem(response.error);
            }
        }

        static async Task RemoveUnsubscriber(String apiKey, String email)
        {
            var response = await SendGridClient.RemoveUnsubscriber(apiKey, email);
            if (string.IsNullOrEmpty(response.error))
            {
                // A count of 1 adds a success row and 0 adds a problem row. Any other count adds
                // no row.
                if (response.results == 1)
                {
                    Results = new List<result>();
                    Results.Add(new result() { email = email, type = "Unsubscribe", time = "-", message = "Deleted from the unssubscribres list" });
                }
                else if (response.results == 0)
                {
                    problem("Email not found in unsubscribres list");
                }
            }
            else
            {
                problem(response.error);
            }
        }

        static async Task Unsubscribes(String apiKey)
        {
            var response = await SendGridClient.GetUnsubscribes(apiKey);
            if (string.IsNullOrEmpty(response.error))
            {
                if (response.results.Count == 0)
                {
                    problem("No unssubscribres");
                }
                else
                {
                    Results = new List<result>();
                    foreach (UnsubscriberResponse u in response.results)
                    {
                        // The group id goes in the message column, and the creation timestamp is
                        // converted from Unix seconds to local time.
                        Results.Add(new result() { email = u.email, type = "Unsubscribe", message = "#:" + u.group_id, time = UnixToDateTime(u.created).ToString() });
                    }
                }
            }
            else
            {
                problem(response.error);
            }
        }
        public static DateTime UnixToDateTime(int unixTimeStamp)
        {
            // Adds seconds to the UTC epoch and then converts. For example, 60 gives one minute
            // past midnight UTC on the epoch day, shown in local time.
            return DateTime.UnixEpoch.AddSeconds(unixTimeStamp).ToLocalTime();
        }
        public static void problem(String msg)
        {
            // Problem rows put a fixed label in the email column and the current local time in the
            // time column, so they print in the same layout as data rows.
            Results.Add(new result() { email = "Problem contacting server", type = "Problem", time = DateTime.Now.ToString(), message = msg });
        }
        public static void problem(System.Net.HttpStatusCode status)
        {
            // Records the status enum name, such as NotFound, as the message.
            problem(status.ToString());
        }
        class result
        {
            /// <summary>
            /// Printed and logged in this order as four tab-separated columns.
            /// </summary>
            public String email, type, time, message;
        }
    }
}
