// A stand-in for the Zendesk REST API, which can't be had here: GET /api/v2/organizations and /api/v2/users of one
// account read from JSON, paged by per_page and page with a next_page URL, behind Basic authentication, over HTTPS
// on localhost with a self-signed certificate made at start.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace ZendeskServer {
    public class TZendeskServer {
        private readonly JsonObject mAccount;

        /// <summary>Set by tests only: this many of the next requests are answered 500.</summary>
        public int FailingRequests { get; set; }

        public TZendeskServer(string aAccountJson) {
            mAccount = JsonNode.Parse(aAccountJson).AsObject();
        }

        /// <summary>Listens on localhost:aPort and writes its certificate as PEM to aCertificatePath.</summary>
        public WebApplication Start(int aPort, string aCertificatePath) {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(aCertificatePath, certificate.ExportCertificatePem());

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(aPort, l => l.UseHttps(certificate)));
            var app = builder.Build();
            app.MapGet("/api/v2/organizations", (HttpContext c) => Answer(c.Request, "organizations"));
            app.MapGet("/api/v2/users", (HttpContext c) => Answer(c.Request, "users"));
            app.Start();
            return app;
        }

        private IResult Answer(HttpRequest aRequest, string aList) {
            if (FailingRequests > 0) {
                FailingRequests--;
                return Results.StatusCode(500);
            }
            if (!LoggedIn(aRequest.Headers.Authorization.ToString())) {
                return Results.Unauthorized();
            }
            int perPage = int.TryParse(aRequest.Query["per_page"], out int p) ? p : 100;
            int page = int.TryParse(aRequest.Query["page"], out int n) ? n : 1;
            var items = mAccount[aList].AsArray();
            string nextPage = page * perPage < items.Count
                ? "https://" + aRequest.Host + aRequest.Path + "?per_page=" + perPage + "&page=" + (page + 1) : null;
            var pageItems = items.Skip((page - 1) * perPage).Take(perPage).Select(i => i.DeepClone()).ToArray();
            return Results.Json(new JsonObject { [aList] = new JsonArray(pageItems), ["next_page"] = nextPage });
        }

        private bool LoggedIn(string aAuthorization) {
            if (!aAuthorization.StartsWith("Basic ")) {
                return false;
            }
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(aAuthorization.Substring(6)));
            string user = (string)mAccount["user"];
            return credentials == user + ":" + (string)mAccount["password"] || credentials == user + "/token:" + (string)mAccount["token"];
        }
    }
}
