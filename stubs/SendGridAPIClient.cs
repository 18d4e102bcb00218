// Stand-in for SendGridAPIClient, the client class of SendGrid's version 8 C# library, which no
// registry serves. Member names and _(segment) on client build the request path; get() and
// delete() hand the request on to the served package's SendGridClient.RequestAsync. When the
// environment variable SENDGRID_HOST is set, it replaces the host that the caller names.
using System;
using System.Dynamic;

namespace SendGrid
{
    public class SendGridAPIClient
    {
        public dynamic client;

        public SendGridAPIClient(string apiKey, string host, string version)
        {
            host = Environment.GetEnvironmentVariable("SENDGRID_HOST") ?? host;
            client = new Request(new SendGridClient(apiKey, host, version: version), null);
        }

        class Request : DynamicObject
        {
            readonly SendGridClient sendGrid;
            readonly string path;

            public Request(SendGridClient sendGrid, string path)
            {
                this.sendGrid = sendGrid;
                this.path = path;
            }

            Request Add(object segment)
            {
                return new Request(sendGrid, path == null ? segment.ToString() : path + "/" + segment);
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = Add(binder.Name);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                if (binder.Name == "_")
                    result = Add(args[0]);
                else if (binder.Name == "get")
                    result = sendGrid.RequestAsync(BaseClient.Method.GET, queryParams: args.Length > 0 ? (string)args[0] : null, urlPath: path);
                else if (binder.Name == "delete")
                    result = sendGrid.RequestAsync(BaseClient.Method.DELETE, urlPath: path);
                else
                    result = null;
                return result != null;
            }
        }
    }
}
