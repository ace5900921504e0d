/*
 * Runs whole imports of TDatasourceZendesk against a TZendeskServer started in-process, then
 * checks the rows, the number of GetRows calls, the Failed flag and the logged errors. StartServer
 * must run before Import, because it sets mUrl and the certificate check. Dispose stops the server
 * and deletes the certificate file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;
using ZendeskServer;

namespace ZentaRen.Tests {
    /// <summary>Imports from the Zendesk stand-in, started in-process on a free localhost port.</summary>
    public class TImportTests : IDisposable {
        /// <summary>
        /// GetTempFileName creates an empty file; Start overwrites it with the PEM and Dispose
        /// deletes it.
        /// </summary>
        private readonly string mCertificatePath = Path.GetTempFileName();
        private TZendeskServer mServer;
        private WebApplication mApp;
        private string mUrl;

        private void StartServer(int aUserCount) {
            var account = new JObject {
                ["user"] = "agent", ["password"] = "secret", ["token"] = "key",
                // Ids 1 to 120: two pages of organizations.
                ["organizations"] = new JArray(Enumerable.Range(1, 120).Select(i => new JObject { ["id"] = i, ["name"] = "Org " + i })),
                ["users"] = new JArray(Enumerable.Range(1, aUserCount).Select(i => new JObject {
                    ["id"] = i, ["name"] = " User " + i + " ", ["phone"] = i % 3 == 0 ? null : "+1 555 " + i, ["email"] = "u" + i + "@example.com",
                    // null, or 55 and 110 (on either organization page), or 165 (unknown).
                    ["organization_id"] = i % 4 == 0 ? null : (i % 4) * 55 }))
            };
            // Binding to port 0 lets the OS pick a free port, which is read and released so
            // Kestrel can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            mServer = new TZendeskServer(account.ToString());
            mApp = mServer.Start(port, mCertificatePath);
            mUrl = "https://localhost:" + port + "/api/v2";
            var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(mCertificatePath));
            // The callback is static, so it holds process-wide and each StartServer replaces it;
            // only the certificate with the same hash as the one the server wrote is accepted.
            ServicePointManager.ServerCertificateValidationCallback = (s, aCertificate, c, e) => aCertificate.GetCertHashString() == trusted.GetCertHashString();
        }

        /// <summary>Drives the datasource as the example does, in batches of 50 rows.</summary>
        private (List<string[]> Rows, int Calls, bool Failed, List<string> Errors) Import(string aCredentials) {
            var datasource = new TDatasourceZendesk();
            var errors = new List<string>();
            datasource.LogEvent += (aLevel, aMessage) => { if (aLevel == BravaLor.Datasource2.TDatasourceLogLevelEnum.dsLogErrorsOnly) errors.Add(aMessage); };
            datasource.Initialize("{\"Url\":\"" + mUrl + "\",\"UserName\":\"agent\"," + aCredentials + "}", true);
            var rows = new List<string[]>();
            int calls = 0;
            bool answer;
            do {
                var batch = new List<string[]>();
                // Calls counts every GetRows call, including the last one that answers false.
                answer = datasource.GetRows(50, batch);
                rows.AddRange(batch);
                calls++;
            } while (answer);
            return (rows, calls, datasource.Failed, errors);
        }

        [Fact]
        public void ImportTurnsEachUserWithAPhoneIntoOneRow() {
            StartServer(150);
            var import = Import("\"ApiKey\":\"key\"");
            // Example: i=5 gives organization id 55, so "Org 55"; i=7 gives 165, which is not
            // among ids 1 to 120, so ""; i=6 has no phone and gives no row. " User 5 " comes out
            // trimmed.
            var expected = Enumerable.Range(1, 150).Where(i => i % 3 != 0).Select(i => new[] {
                i.ToString(), "+1 555 " + i, "User " + i, i % 4 == 0 || i % 4 == 3 ? "" : "Org " + (i % 4) * 55,
                "u" + i + "@example.com", mUrl.Replace("/api/v2", "/agent/users/") + i + "/assigned_tickets", "Phone", "User" });
            Assert.Equal(expected, import.Rows);
            // 150 users minus the 50 with i divisible by 3 leaves 100 rows, and these arrive in
            // two calls.
            Assert.Equal(2, import.Calls);
            Assert.False(import.Failed);
        }

        [Fact]
        public void ApiKeyOrPasswordLogsIn() {
            StartServer(3);
            // A wrong Password next to a correct ApiKey still logs in, so the ApiKey is the one
            // sent. Of the 3 users, user 3 has no phone, which leaves 2 rows.
            Assert.Equal(2, Import("\"Password\":\"wrong\",\"ApiKey\":\"key\"").Rows.Count);
            Assert.Equal(2, Import("\"Password\":\"secret\"").Rows.Count);
        }

        [Fact]
        public void RefusedCredentialsFailTheImport() {
            StartServer(3);
            var import = Import("\"Password\":\"wrong\"");
            // The first call for rows answers false.
            Assert.Equal(1, import.Calls);
            Assert.True(import.Failed);
            // Exactly one error is logged, and it names the first organizations request with
            // per_page=100.
            Assert.Contains(mUrl + "/organizations?per_page=100", Assert.Single(import.Errors));
        }

        [Fact]
        public void ARequestAnswered500IsSentOnceMore() {
            StartServer(3);
            // Only the next request is answered 500, and the import still succeeds with all rows.
            mServer.FailingRequests = 1;
            var import = Import("\"ApiKey\":\"key\"");
            Assert.False(import.Failed);
            Assert.Equal(2, import.Rows.Count);
        }

        public void Dispose() {
            // mApp is null when a test fails before StartServer finishes.
            mApp?.StopAsync().Wait();
            File.Delete(mCertificatePath);
        }
    }
}
