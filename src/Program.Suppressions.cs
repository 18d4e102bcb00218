/*
 * Looks up one email address in five SendGrid suppression lists and records each match as a row in
 * the shared Results collection. The lists are bounces, blocks, invalid emails, spam reports and
 * global unsubscribes, and they are queried one after another with the same client. Each
 * successful response is parsed as JSON and gives one result per entry. A non-OK status on a list
 * is passed to problem instead.
 */
using Newtonsoft.Json;
using SendGrid;
using System;
using System.Net;
using System.Threading.Tasks;

namespace EmailAPI
{
    partial class Program
    {

        /// <summary>
        /// A failing list does not stop the lists after it from being checked, because each branch
        /// only calls problem and carries on.
        /// </summary>
        private static async Task CheckSuppressions(string email, string apiKey){

            var client = new SendGridAPIClient(apiKey, "https://api.sendgrid.com", "v3");

            var bounces = (await client.client.suppression.bounces._(email).get());
            if(bounces.StatusCode == HttpStatusCode.OK)
            {
                // The body is parsed untyped so the loop can read fields like created and reason
                // dynamically. An empty JSON array adds no rows.
                var response = JsonConvert.DeserializeObject(bounces.Body.ReadAsStringAsync().Result);

                foreach(dynamic data in response)
                {
                    // The message joins the status code's enum name with the entry's reason. For
                    // example, a reason of "mailbox full" gives "OK-mailbox full".
                    Results.Add(new result() { email = email, type = "Bounced", time = UnixToDateTime((int)data.created).ToString(), message = bounces.StatusCode + "-" + data.reason });
                }

            }
            else
            {
                problem(bounces.StatusCode);
            }

            var blocks = (await client.client.suppression.blocks._(email).get());
            if (blocks.StatusCode == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject(blocks.Body.ReadAsStringAsync().Result);

                foreach (dynamic data in response)
                {
                    Results.Add(new result() { email=email, type="Blocked", time = UnixToDateTime((int)data.created).ToString(), message = blocks.StatusCode + "-" + data.reason });
                }

            }
            else
            {
                problem(blocks.StatusCode);
            }


            var invalid_emails = (await client.client.suppression.invalid_emails._(email).get());
            if (invalid_emails.StatusCode == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject(invalid_emails.Body.ReadAsStringAsync().Result);

                foreach (dynamic data in response)
                {
                    // Invalid-email rows get "-" as the time because created is not read for this
                    // list.
                    Results.Add(new result() { email = email, type = "Invalid", time = "-", message = invalid_emails.StatusCode + "-" + data.reason });
                }

            }
            else
            {
                problem(invalid_emails.StatusCode);
            }

            var spam_reports = (await client.client.suppression.spam_reports._(email).get());
            if (spam_reports.StatusCode == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject(spam_reports.Body.ReadAsStringAsync().Result);

                foreach (dynamic data in response)
                {
                    // Spam rows put the reported IP in the message in place of a reason.
                    Results.Add(new result() { email = email, type = "Spam", time = UnixToDateTime((int)data.created).ToString(), message = spam_reports.StatusCode + "-"+data.ip});
                }

            }
            else
            {
                problem(spam_reports.StatusCode);
            }

            var unsubscribes = (await client.client.asm.suppressions.global._(email).get());
            if (unsubscribes.StatusCode == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject(unsubscribes.Body.ReadAsStringAsync().Result);

                foreach (dynamic data in response)
                {
                    // Unsubscribe rows hold only the status code, with no fields read from the
                    // entry. One row is still added per array element.
                    Results.Add(new result() { email = email, type = "Unsubscribed", time ="-", message = unsubscribes.StatusCode.ToString() });
                }

            }
            else
            {
                problem(unsubscribes.StatusCode);
            }

        }

    }

}
