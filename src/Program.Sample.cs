/*
 * Asks SendGrid's v3 API for the account's unsubscribes created in the last 30 days and appends
 * one row per entry to the shared Results list; any non-OK status goes to problem instead.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SendGrid;

namespace EmailAPI
{
    partial class Program
    {
        static async void RunSample(string apiKey)
        {
            // Whole seconds since the Unix epoch, truncated to int.
            int now = (int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds;
            int daySeconds = 24 * 60 * 60;
            // The window runs from 30 days back to now: start_time is now minus 2,592,000 seconds.
            string requestBody =
              @"{
                              'end_time': " + now + @", 
                              'limit': 500, 
                              'offset': 0, 
                              'start_time': " + (now - daySeconds * 30) + @"
                            }";
            dynamic sg = new SendGridAPIClient(apiKey, "https://api.sendgrid.com", "v3");
            if (sg == null)
            {
                Console.WriteLine("problem with api\n"); 
            }
            dynamic results = await sg.client.suppression.unsubscribes.get(queryParams: requestBody);
            if (results.StatusCode ==  System.Net.HttpStatusCode.OK)
            {
                // Blocks on .Result until the body text is read, then parses it as a JSON array.
                dynamic payload = JsonConvert.DeserializeObject(results.Body.ReadAsStringAsync().Result);
                foreach (var unsubscribed in payload)
                {
                    result row = new result();
                    row.email = unsubscribed.email;
                    row.type = "Unsubscribed";
                    // created is read as Unix seconds.
                    row.time = UnixToDateTime((int)unsubscribed.created).ToString();
                    // Every row's message is the status text, "OK" here.
                    row.message = results.StatusCode.ToString();
                    Results.Add(row);
                }
            } else
            {
                problem(results.StatusCode);
            }
        }
    }
}
