/*
 * Wraps SendGrid suppression lookups in SendGridResponse values. GetEmailResult and
 * RemoveUnsubscriber each note how many rows the shared Results list holds, await a call of the
 * partial class, and then read only the rows past that count. GetUnsubscribes asks the
 * unsubscribes endpoint directly and turns its JSON body into UnsubscriberResponse objects.
 * Because the new rows are found by position in a shared list, two of these calls must not run at
 * the same time.
 */
using Newtonsoft.Json;
using SendGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace EmailAPI
{
    partial class Program
    {
        // the answer of a SendGridClient call: an error, or its results
        class SendGridResponse<T>
        {
            /// <summary>
            /// In the code shown, only GetUnsubscribes sets error, on a non-OK status, and it then
            /// leaves results at its default.
            /// </summary>
            public String error;
            public T results;
        }

        // the rows found for one email
        class EmailResult
        {
            public List<result> results;
        }

        // an entry of the unsubscribes list
        class UnsubscriberResponse
        {
            public String email;
            public int group_id;
            public int created;
        }

        /// <summary>
        /// Runs the commands through the calls of the partial class, which add their rows to Results.
        /// </summary>
        static class SendGridClient
        {
            public static async Task<SendGridResponse<List<EmailResult>>> GetEmailResult(String apiKey, String email)
            {
                int first = Results.Count;
                await CheckSuppressions(email, apiKey);
                // GetRange keeps just the rows the await appended: if Count is 3 before and 8
                // after, rows 3 to 7 (five rows) are copied, and they are always wrapped in a
                // one-entry list.
                EmailResult entry = new EmailResult() { results = Results.GetRange(first, Results.Count - first) };
                return new SendGridResponse<List<EmailResult>>() { results = new List<EmailResult>() { entry } };
            }

            public static async Task<SendGridResponse<int>> RemoveUnsubscriber(String apiKey, String email)
            {
                int first = Results.Count;
                await tryDelete(apiKey, email);
                // Rows before first are skipped, so rows left by earlier calls cannot report a
                // removal; any new "RemovedUnsubscribed" row gives 1, otherwise 0.
                bool removed = Results.Skip(first).Any(r => r.type == "RemovedUnsubscribed");
                return new SendGridResponse<int>() { results = removed ? 1 : 0 };
            }

            public static async Task<SendGridResponse<List<UnsubscriberResponse>>> GetUnsubscribes(String apiKey)
            {
                // The member chain on the next line builds the request path
                // suppression/unsubscribes on this host and version.
                var sg = new SendGridAPIClient(apiKey, "https://api.sendgrid.com", "v3");
                var response = await sg.client.suppression.unsubscribes.get();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return new SendGridResponse<List<UnsubscriberResponse>>() { error = response.StatusCode.ToString() };
                }
                // .Result blocks this async method until the body has been read.
                String body = response.Body.ReadAsStringAsync().Result;
                // JSON keys must match email, group_id and created to be filled in.
                return new SendGridResponse<List<UnsubscriberResponse>>() { results = JsonConvert.DeserializeObject<List<UnsubscriberResponse>>(body) };
            }
        }
    }
}
