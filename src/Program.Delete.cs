/*
 * Removes one address from SendGrid's global unsubscribe list through the v3 API, adding a result
 * to Results on success and passing the status code to problem otherwise.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Net;
using System.Threading.Tasks;

namespace EmailAPI
{
    partial class Program
    {
        private static async Task tryDelete(string apiKey, string email)
        {
            // Declared dynamic so the chained members below form the request path, with _(email)
            // adding the address as a path segment.
            dynamic sg = new SendGridAPIClient(apiKey, "https://api.sendgrid.com", "v3");

            var response = await sg.client.asm.suppressions.global._(email).delete();

            // Only 204 No Content counts as removed; any other status, including 200, goes to
            // problem.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                Results.Add(new result()
                {
                    email = email,
                    type = "RemovedUnsubscribed",
                    time = "-",
                    message = response.StatusCode.ToString()
                });
            }
            else
            {
                problem(response.StatusCode);
            }
        }
    }
}
