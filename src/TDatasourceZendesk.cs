/*
 * Imports contacts from a Zendesk account as rows of eight string cells. InitializeDatasource
 * validates the JSON settings, normalises the account URL through MakeBaseUrl and sets the first
 * organizations and users page URLs. On each AddDatasourceRows call, every remaining organizations
 * page is read into an id-to-name map, and then users pages are read until the requested row count
 * is reached or no next page remains. ZendeskHttpGet fetches each page with basic authentication.
 * The next_page value in each response replaces the stored URL, so an empty URL marks a finished
 * list. Only users with a phone number become rows, in the column order declared by
 * CreateDatasourceFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace ZentaRen {
    public class TDatasourceZendesk : TDatasourceBase {
        /// <summary>
        /// Deserialised in InitializeDatasource, and it must be set before ZendeskHttpGet runs,
        /// because its credentials build every request header.
        /// </summary>
        private TZendeskDatasourceSettings mSettings;
        /// <summary>
        /// Normalised form ending in "/api/v2", set by MakeBaseUrl.
        /// </summary>
        private string mBaseUrl = "";
        /// <summary>
        /// Next organizations page to fetch; it becomes empty once the last page has been read.
        /// </summary>
        private string mNextOrganizationsUrl = "";
        /// <summary>
        /// Maps organization id to name, and is filled completely before any user row is built so
        /// that user rows can resolve their organization_id.
        /// </summary>
        private Dictionary<long, string> mOrganizations = new Dictionary<long, string>();
        private string mNextUsersUrl = "";
        /// <summary>
        /// Counts every user read, with or without a phone, so it can exceed the number of rows
        /// produced.
        /// </summary>
        private int mUserCount = 0;

        /// <summary>
        /// Fills aList with about aRequestSize rows and returns true while more users pages remain.
        /// Whole pages are added, so a page of 100 can push the list past aRequestSize. Any failure
        /// logs the error, sets Failed and returns false.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList) {
            int now = Environment.TickCount;
            try {
                // On the first call this drains all organizations pages; on later calls the URL is
                // already empty and the loop is skipped.
                while (!String.IsNullOrEmpty(mNextOrganizationsUrl))
                {
                    GetOrganizations();

                    int newTime = Environment.TickCount;
                    // Progress is reported at most about once per second, not once per page.
                    if (newTime >= now + 1000)
                    {
                        now = newTime;
                        FireProgressInfoEvent(TDatasourceStatusEnum.dsDownloading, mOrganizations.Count, aTotal);
                    }
                }
                FireLogEvent(TDatasourceLogLevelEnum.dsLogCompact, "Zendesk organizations query finished with " + mOrganizations.Count + " items");
            }
            catch (Exception ex)
            {
                // The logged URL is the page that failed, because GetOrganizations advances it
                // only after the whole page has been processed.
                FireLogEvent(TDatasourceLogLevelEnum.dsLogErrorsOnly, "Error querying organizations. Url=" + mNextOrganizationsUrl + ", Error=" + ex.Message);
                Failed = true;
                return false;
            }

            try {
                // Checked before each page, so a page is requested only while the list is short of
                // the requested size and more pages exist.
                while (aList.Count < aRequestSize && !String.IsNullOrEmpty(mNextUsersUrl))
                {
                    AddDatasourceRowsUsers(aList);

                    int newTime = Environment.TickCount;
                    if (newTime >= now + 1000)
                    {
                        now = newTime;
                        FireProgressInfoEvent(TDatasourceStatusEnum.dsDownloading, mOrganizations.Count + mUserCount, aTotal);
                    }

                    if (String.IsNullOrEmpty(mNextUsersUrl))
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.dsLogCompact, "Zendesk users query finished with " + mUserCount + " items");
                    }
                }
            }
            catch (Exception ex) {
                FireLogEvent(TDatasourceLogLevelEnum.dsLogErrorsOnly, "Error querying persons: " + ex.Message);
                Failed = true;
                return false;
            }
            // Reports users seen, not rows added.
            aIndex = mUserCount;
            return !String.IsNullOrEmpty(mNextUsersUrl);
        }

        /// <summary>
        /// Reads one users page, appends a row for each user that has a phone, and advances
        /// mNextUsersUrl to that page's next_page, or to empty when it is absent.
        /// </summary>
        protected void AddDatasourceRowsUsers(List<string[]> aList) {
            using (StreamReader sr = new StreamReader(ZendeskHttpGet(mNextUsersUrl).GetResponseStream())) {
                var json = JObject.Parse(sr.ReadToEnd());
                foreach (JToken user in (JArray)json["users"])
                {
                    var userJson = (JObject)user;
                    mUserCount++;
                    string phone = (string)userJson["phone"];
                    // Users without a phone are counted but produce no row.
                    if (!string.IsNullOrEmpty(phone))
                    {
                        string id = (string)userJson["id"];
                        string name = (string)userJson["name"];
                        string organizationName = "";
                        // A missing or null organization_id makes the cast throw, and an id absent
                        // from the map leaves null; both cases end as an empty cell.
                        try {
                            mOrganizations.TryGetValue((long)userJson["organization_id"], out organizationName);
                        }
                        catch {
                            organizationName = "";
                        }
                        string email = (string)userJson["email"];
                        string url = mBaseUrl.Substring(0, mBaseUrl.Length - "/api/v2".Length) + "/agent/users/" + id + "/assigned_tickets";
                        // Cell order must match the field order in CreateDatasourceFields; the
                        // last two cells are fixed labels.
                        List<string> cells = new List<string>();
                        cells.Add(id ?? "");
                        cells.Add(phone);
                        cells.Add(name ?? "");
                        cells.Add(organizationName ?? "");
                        cells.Add(email ?? "");
                        cells.Add(url ?? "");
                        cells.Add("Phone");
                        cells.Add("User");
                        aList.Add((from d in cells select d.Trim()).ToArray());
                    }
                }
                if (json["next_page"] != null)
                {
                    mNextUsersUrl = (string)json["next_page"];
                }
                else {
                    mNextUsersUrl = "";
                }
            }
        }

        /// <summary>
        /// Declares the eight columns in the same order in which AddDatasourceRowsUsers builds the
        /// row cells.
        /// </summary>
        protected override void CreateDatasourceFields() {
            AddDatasourceField(new TDatasourceField() {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.dsFtString,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.dsFtTelNum,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.dsFtDisplayName,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "Organization",
                FieldLabel = "Organization",
                FieldType = TDatasourceFieldTypeEnum.dsFtOrganization,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.dsFtEmail,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.dsFtUri,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "PhoneLabel",
                FieldLabel = "PhoneLabel",
                FieldType = TDatasourceFieldTypeEnum.dsFtString,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField() {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.dsFtString,
                Disabled = false
            });
        }

        /// <summary>
        /// Adds one organizations page to the map. Entries lacking an id or a name are skipped, and
        /// a repeated id makes Dictionary.Add throw, which AddDatasourceRows turns into a failed
        /// import.
        /// </summary>
        protected void GetOrganizations() {
            using (StreamReader sr = new StreamReader(ZendeskHttpGet(mNextOrganizationsUrl).GetResponseStream())) {
                var json = JObject.Parse(sr.ReadToEnd());
                foreach (JToken token in (JArray)json["organizations"])
                {
                    var organizationJson = (JObject)token;
                    if (organizationJson["id"] != null && organizationJson["name"] != null) {
                        mOrganizations.Add((long)organizationJson["id"], (string)organizationJson["name"]);
                    }
                }

                if (json["next_page"] != null)
                {
                    mNextOrganizationsUrl = (string)json["next_page"];
                }
                else {
                    mNextOrganizationsUrl = "";
                }
            }
        }

        /// <summary>
        /// Requires Url, UserName and at least one of Password or ApiKey, and any gap throws before
        /// a request is made. Both list URLs start at the first page with 100 entries per page.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            mSettings = JsonConvert.DeserializeObject<TZendeskDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null) {
                throw new ArgumentException("Invalid Zendesk settings.");
            }
            if (string.IsNullOrEmpty(mSettings.Url)) {
                throw new ArgumentNullException("Url");
            }
            if (string.IsNullOrEmpty(mSettings.UserName)) {
                throw new ArgumentNullException("UserName");
            }
            if (string.IsNullOrEmpty(mSettings.Password) && string.IsNullOrEmpty(mSettings.ApiKey)) {
                throw new ArgumentNullException("Password/ApiKey");
            }
            MakeBaseUrl(mSettings.Url);
            mNextOrganizationsUrl = mBaseUrl + "/organizations?per_page=100";
            mNextUsersUrl = mBaseUrl + "/users?per_page=100";
        }

        protected void MakeBaseUrl(string aSettingsUrl) {
            mBaseUrl = aSettingsUrl.ToLower();
            if (mBaseUrl.StartsWith("http://")) {
                mBaseUrl = mBaseUrl.Replace("http://", "https://");
            }
            if (!mBaseUrl.StartsWith("https://")) {
                mBaseUrl = "https://" + mBaseUrl;
            }
            if (!mBaseUrl.EndsWith("/api/v2")) {
                string[] parts = mBaseUrl.Split(new[] { ".zendesk.com" }, StringSplitOptions.RemoveEmptyEntries);
                // Everything after ".zendesk.com" is dropped; without that domain in the URL,
                // parts[0] is the whole string and the domain is appended to it.
                mBaseUrl = parts[0] + ".zendesk.com/api/v2";
            }
        }

        /// <summary>
        /// Sends an authenticated GET with a 60 second timeout; the caller owns the returned
        /// response and must dispose it.
        /// </summary>
        protected HttpWebResponse ZendeskHttpGet(string aUrl) {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            httpWebRequest.Accept = "application/json";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";
            httpWebRequest.Timeout = 60000;

            HttpWebResponse httpWebResponse;
            // An API key takes precedence over the password and uses the "user/token:key" form of
            // basic authentication.
            if (!string.IsNullOrEmpty(mSettings.ApiKey)) {
                var headerValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}/token:{1}", mSettings.UserName, mSettings.ApiKey)));
                httpWebRequest.Headers.Add("Authorization", "Basic " + headerValue);
            }
            else {
                var headerValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}",mSettings.UserName,mSettings.Password)));
                httpWebRequest.Headers.Add("Authorization", "Basic " + headerValue);
            }
            try
            {
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // Only an HTTP 500 is retried, once, after a ten second pause. Other status codes,
                // failures with no response and non-protocol errors are rethrown.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        HttpStatusCode statusCode = errorResponse.StatusCode;
                        // The error response is closed so that its connection is released before
                        // the retry.
                        errorResponse.Close();
                        if (statusCode == HttpStatusCode.InternalServerError)
                        {
                            Thread.Sleep(10000);
                            HttpWebRequest retryRequest = (HttpWebRequest)WebRequest.Create(aUrl);
                            retryRequest.Method = httpWebRequest.Method;
                            retryRequest.Timeout = httpWebRequest.Timeout;
                            retryRequest.Headers = httpWebRequest.Headers;
                            try
                            {
                                httpWebResponse = (HttpWebResponse)retryRequest.GetResponse();
                            }
                            catch (WebException retryEx)
                            {
                                // Closes the failed retry's response before rethrowing its
                                // exception.
                                retryEx.Response?.Close();
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            return httpWebResponse;
        }
    }
}
