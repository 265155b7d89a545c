/*
 * Carries the CRM steps' requests to a Dynamics CRM organization over its OData Web API, with
 * Json.NET for bodies and HttpClient for transport. Connect must run first: it builds the
 * HttpClient with the proxy and, for Active Directory, Windows credentials, then resolves the
 * organization URL and fixes the Web API root. Every operation then goes through Send, which
 * prefixes relative paths with that root and adds a cached bearer token under OAuth. Send passes
 * each response to Check, which turns a failure status into an InvalidOperationException. Logical
 * names become entity set names and primary id names through a per-client definition cache, and
 * ToDataSet flattens JSON results into DataSet rows.
 */
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Plugins.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace AutoMate.Plugins.Crm.Client
{
    /// <summary>
    /// A CrmClient over the Dynamics CRM Web API (v9.0).
    /// </summary>
    public class DynamicsCrmClient : CrmClient
    {
        // The public application id that Dynamics CRM accepts for a password grant.
        private const string ClientId = "51f81489-12ee-4a9e-aaae-a2591f45987d";
        /// <summary>
        /// One PATCH method object, shared by record updates and the organization auditing switch.
        /// </summary>
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        private readonly ServerConstruct server;
        /// <summary>
        /// Entity definitions, keyed by the logical name exactly as passed, so 'contact' and
        /// 'Contact' are fetched and stored separately. Each entry holds only EntitySetName and
        /// PrimaryIdAttribute, and the cache is never cleared.
        /// </summary>
        private readonly Dictionary<string, JObject> definitions = new Dictionary<string, JObject>();
        /// <summary>
        /// Bearer tokens, keyed by the scheme, host and port they were issued for. A token is
        /// fetched once per such authority and reused for the client's lifetime.
        /// </summary>
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        /// <summary>
        /// Set only by Connect, as oauth and apiRoot are, so every other call needs Connect to have
        /// run first.
        /// </summary>
        private HttpClient http;
        private bool oauth;
        private string apiRoot;

        public DynamicsCrmClient(ServerConstruct server)
        {
            this.server = server;
        }

        /// <summary>
        /// Ends by asking who we are, so a wrong server, organization or password fails here.
        /// </summary>
        public override void Connect()
        {
            var handler = new HttpClientHandler();
            var proxy = server.Proxy;
            // A custom proxy gets its own server and port. Credentials are added only when a
            // username is given, so an empty username leaves the proxy unauthenticated.
            if (proxy?.Type == ProxyType.CustomProxy)
            {
                handler.Proxy = new WebProxy(proxy.Server, proxy.Port);
                if (!string.IsNullOrEmpty(proxy.Username))
                {
                    handler.Proxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                }
            }
            else
            {
                handler.UseProxy = false;
            }

            // Bearer tokens are used for Office 365 and for either federation type. Only an
            // ActiveDirectory server is reached with Windows credentials (user, password and
            // domain) set on the handler.
            oauth = server.IsOffice365 || server.AuthType != AuthType.ActiveDirectory;
            if (!oauth)
            {
                handler.Credentials = new NetworkCredential(server.Username, server.Password, server.Domain);
            }
            // Timeout is in seconds. HttpClient rejects a zero or negative span, so a Timeout of 0
            // throws here.
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(server.Timeout) };

            string organizationUrl;
            if (server.AutoDiscover)
                organizationUrl = Discover($"{server.Protocol}://{server.ServerAddress}");
            else if (!string.IsNullOrEmpty(server.OrganizationUri))
                organizationUrl = server.OrganizationUri;
            else
                organizationUrl = Discover(server.DiscoveryUri);

            // A trailing slash is trimmed first, so an organization URL given with or without one
            // yields the same root. The root ends in a slash, and relative paths are appended to
            // it.
            apiRoot = organizationUrl.TrimEnd('/') + "/api/data/v9.0/";
            // Under OAuth this first call also fetches and caches the token for the organization's
            // host. Its response body is discarded.
            Read("WhoAmI");
        }

        public override string Create(string entityLogicalName, List<AttributeConstruct> attributes)
        {
            // Posts to the entity set, e.g. contact gives contacts. The server answers with the
            // new record's URL in the OData-EntityId header, from which IdOf cuts the id. The
            // first use of an entity costs one extra request for its definition.
            return IdOf(Send(HttpMethod.Post, SetName(entityLogicalName), Record(attributes)));
        }

        public override void Update(string entityLogicalName, string entityId, List<AttributeConstruct> attributes)
        {
            // If-Match: * makes the PATCH fail when no record has this id, instead of creating one
            // as a bare PATCH (an upsert) would.
            Send(Patch, $"{SetName(entityLogicalName)}({entityId})", Record(attributes), "If-Match", "*");
        }

        public override void Delete(string entityLogicalName, string entityId)
        {
            Send(HttpMethod.Delete, $"{SetName(entityLogicalName)}({entityId})");
        }

        public override DataSet Get(string entityLogicalName, string entityId, string columns)
        {
            // Empty columns add no $select, so every column comes back. The single record is
            // wrapped in an array for ToDataSet.
            var record = Read($"{SetName(entityLogicalName)}({entityId}){Select(columns)}");
            return ToDataSet(IdName(entityLogicalName), new[] { record });
        }

        public override DataSet List(string entityLogicalName, QueryType queryType, string columns, string query)
        {
            // An advanced query sends the query text as an escaped fetchXml parameter and ignores
            // columns. Otherwise only the column selection applies and query is ignored. Either
            // way the records arrive in the response's value array.
            var filter = queryType == QueryType.AdvancedQuery ? "?fetchXml=" + Uri.EscapeDataString(query) : Select(columns);
            return ToDataSet(IdName(entityLogicalName), Read(SetName(entityLogicalName) + filter)["value"]);
        }

        public override DataSet GetAuditRecords(string entityLogicalName, string entityId)
        {
            // Audit rows are matched on the record id, as an unquoted GUID literal, and on the
            // entity's logical name as object type. The whole filter is escaped into the query
            // string, and each row's Id comes from auditid.
            var filter = Uri.EscapeDataString($"_objectid_value eq {entityId} and objecttypecode eq '{entityLogicalName}'");
            return ToDataSet("auditid", Read("audits?$filter=" + filter)["value"]);
        }

        public override void EnableOrganizationAuditing(bool enable)
        {
            // Takes the first organizations row. The id is a JToken whose text is interpolated
            // into the path.
            var id = Read("organizations?$select=organizationid")["value"][0]["organizationid"];
            Send(Patch, $"organizations({id})", new JObject { ["isauditenabled"] = enable });
        }

        public override void EnableEntityAuditing(string entityLogicalName, bool enable)
        {
            var path = $"EntityDefinitions(LogicalName='{entityLogicalName}')";
            var definition = Read(path);
            // The full definition is read and PUT back with only IsAuditEnabled.Value changed,
            // because a PUT replaces the whole definition. MSCRM.MergeLabels keeps labels in other
            // languages from being dropped. This read bypasses the Definition cache, which holds
            // only two properties.
            definition["IsAuditEnabled"]["Value"] = enable;
            Send(HttpMethod.Put, path, definition, "MSCRM.MergeLabels", "true");
        }

        public override string RunWorkflow(string workflowId, string entityId)
        {
            var action = $"workflows({workflowId})/Microsoft.Dynamics.CRM.ExecuteWorkflow";
            // The response body must hold an Id property, whose text is returned.
            return (string)Json(Send(HttpMethod.Post, action, new JObject { ["EntityId"] = entityId }))["Id"];
        }

        public override string UploadAttachment(string path, string mimeType, string entityId, string entityLogicalName)
        {
            var note = new JObject
            {
                ["subject"] = Path.GetFileName(path),
                ["filename"] = Path.GetFileName(path),
                ["mimetype"] = mimeType,
                ["documentbody"] = Convert.ToBase64String(File.ReadAllBytes(path)),
                ["isdocument"] = true,
                [$"objectid_{entityLogicalName}@odata.bind"] = $"/{SetName(entityLogicalName)}({entityId})"
            };
            // Returns the new note's id, not the record's.
            return IdOf(Send(HttpMethod.Post, "annotations", note));
        }

        public override void DownloadAttachment(string attachmentId, string destination)
        {
            // Only documentbody is selected. A note without one makes FromBase64String throw on
            // null, and WriteAllBytes replaces any file already at destination.
            var note = Read($"annotations({attachmentId})?$select=documentbody");
            File.WriteAllBytes(destination, Convert.FromBase64String((string)note["documentbody"]));
        }

        private string Discover(string baseUrl)
        {
            // Looks up the organization by its unique name on the discovery service. The
            // instance's ApiUrl becomes the organization URL.
            var instance = $"{baseUrl.TrimEnd('/')}/api/discovery/v9.0/Instances(UniqueName='{server.OrganizationName}')";
            return (string)Read(instance)["ApiUrl"];
        }

        private JObject Definition(string entityLogicalName)
        {
            // On a miss, one GET fetches just the entity set name and the primary id attribute,
            // e.g. contact gives contacts and contactid. Later calls for the same name reuse that
            // result.
            if (!definitions.TryGetValue(entityLogicalName, out var definition))
            {
                definition = Read($"EntityDefinitions(LogicalName='{entityLogicalName}')?$select=EntitySetName,PrimaryIdAttribute");
                definitions[entityLogicalName] = definition;
            }
            return definition;
        }

        private string SetName(string entityLogicalName) => (string)Definition(entityLogicalName)["EntitySetName"];
        private string IdName(string entityLogicalName) => (string)Definition(entityLogicalName)["PrimaryIdAttribute"];

        /// <summary>
        /// Trims spaces around each column, e.g. ' name , emailaddress1' gives
        /// '?$select=name,emailaddress1'. Null, empty or blank columns give an empty string, which
        /// selects every column.
        /// </summary>
        private static string Select(string columns)
        {
            return string.IsNullOrWhiteSpace(columns)
                ? string.Empty
                : "?$select=" + string.Join(",", columns.Split(',').Select(c => c.Trim()));
        }

        private JObject Record(IEnumerable<AttributeConstruct> attributes)
        {
            var record = new JObject();
            foreach (var attribute in attributes)
            {
                var name = attribute.LogicalName;
                var value = attribute.Value;
                // The type is matched ignoring case. A null type, or any name not listed, reaches
                // the default branch and throws. Values are parsed with the invariant culture, so
                // decimals use a dot, and a repeated logical name overwrites the earlier value.
                switch ((attribute.Type ?? string.Empty).ToLowerInvariant())
                {
                    case "string":
                        record[name] = value;
                        break;
                    case "int":
                    case "optionset":
                        record[name] = int.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "decimal":
                    case "money":
                        record[name] = decimal.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "bool":
                        record[name] = bool.Parse(value);
                        break;
                    case "datetime":
                        // Sent as an ISO 8601 round-trip string (format o), so the text does not
                        // depend on the local culture.
                        record[name] = DateTime.Parse(value, CultureInfo.InvariantCulture).ToString("o");
                        break;
                    case "lookup":
                        var target = value.Split(':');
                        record[name + "@odata.bind"] = $"/{SetName(target[0])}({target[1]})";
                        break;
                    default:
                        throw new ArgumentException($"Attribute {name} has unknown type '{attribute.Type}'");
                }
            }
            return record;
        }

        // Column Id holds the primary id, then the records' other properties without annotations.
        private static DataSet ToDataSet(string idName, IEnumerable<JToken> records)
        {
            // Columns are the union of all records' property names in first-seen order. The id
            // property and annotations (names containing @) are left out. E.g. {contactid:1, a:x}
            // and {contactid:2, c:y} give columns Id, a, c and rows [1, x, null] and [2, null, y].
            // No records give the Id column alone.
            var columns = new List<string> { "Id" };
            columns.AddRange(records.SelectMany(r => ((JObject)r).Properties()).Select(p => p.Name)
                .Where(n => n != idName && !n.Contains("@")).Distinct());
            var dataset = new DataSet(columns);
            foreach (var record in records)
            {
                // A scalar cell holds the JValue's own value: a long for an integer, and text for
                // a date, since Json turns date parsing off. Objects and arrays become compact
                // JSON text, and a missing property stays null.
                dataset.Rows.Add(columns.Select(c => record[c == "Id" ? idName : c])
                    .Select(v => v is JValue value ? value.Value : v?.ToString(Formatting.None)).ToArray());
            }
            return dataset;
        }

        private static string IdOf(HttpResponseMessage response)
        {
            // A header ending in contacts(X) yields X. A response without the header makes
            // GetValues throw.
            var url = response.Headers.GetValues("OData-EntityId").First();
            return url.Substring(url.LastIndexOf('(') + 1).TrimEnd(')');
        }

        private JObject Read(string path) => Json(Send(HttpMethod.Get, path));

        // Headers come as name, value pairs; a path is taken under the Web API root.
        private HttpResponseMessage Send(HttpMethod method, string path, JObject body = null, params string[] headers)
        {
            // A path starting with http, in any case, is absolute and used as is, as discovery
            // needs. Anything else is taken relative to apiRoot.
            var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : apiRoot + path;
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }
            // An odd number of header strings throws IndexOutOfRangeException on the last name.
            for (var i = 0; i < headers.Length; i += 2)
            {
                request.Headers.Add(headers[i], headers[i + 1]);
            }
            if (oauth)
            {
                // The token is chosen by the authority of the final URL, so the discovery host and
                // the organization host each get their own.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token(url));
            }
            // Blocks on the async call. Check throws on any non-success status.
            return Check(http.SendAsync(request).GetAwaiter().GetResult());
        }

        private string Token(string url)
        {
            // Keeps only the scheme, host and port, so every path on one host shares one token.
            var resource = new Uri(url).GetLeftPart(UriPartial.Authority);
            if (!tokens.TryGetValue(resource, out var token))
            {
                // Without a HomeRealmUri, tokens come from the common Azure AD authority. A given
                // HomeRealmUri is used with any trailing slash trimmed before /oauth2/token is
                // added.
                var authority = string.IsNullOrEmpty(server.HomeRealmUri)
                    ? "https://login.microsoftonline.com/common"
                    : server.HomeRealmUri.TrimEnd('/');
                // A resource-owner password grant for that resource. It goes through the same
                // HttpClient, so it shares the proxy and timeout but carries no bearer header.
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["client_id"] = ClientId,
                    ["resource"] = resource,
                    ["username"] = server.Username,
                    ["password"] = server.Password
                });
                // A failed token request throws through Check. A good token is cached for later
                // calls to that authority.
                token = (string)Json(Check(http.PostAsync(authority + "/oauth2/token", form).GetAwaiter().GetResult()))["access_token"];
                tokens[resource] = token;
            }
            return token;
        }

        private static HttpResponseMessage Check(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            string message = null;
            try
            {
                // Uses the error.message of a JSON error body when one is present. An empty body
                // gives null from Json, and non-JSON text raises a JsonException. Both fall back
                // to the status, e.g. '404 Not Found'.
                message = (string)Json(response)?.SelectToken("error.message");
            }
            catch (JsonException)
            {
            }
            throw new InvalidOperationException(message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        private static JObject Json(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // DateParseHandling.None keeps date strings as text, so they reach DataSet cells as
            // sent and definitions are PUT back unchanged.
            return JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
    }
}
