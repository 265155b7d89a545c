/*
 * Exercises each CRM step against a live server, with session "crm" opened in the constructor.
 * Most tests create records through the create step, run one step, and read the result back with
 * Row or from the runtime's variables and datasets. The last tests check how failures reach the
 * step, and that a create step can connect on its own from binder details without any stored
 * session.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Plugins.Crm.Constructs;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class StepTests : CrmTests
    {
        public StepTests()
        {
            // xUnit builds a new instance per test, so every test gets its own runtime and its own
            // open session.
            Connect();
        }

        [Fact]
        public void CreateSessionStoresClient()
        {
            Assert.IsType<DynamicsCrmClient>(Runtime.Sessions["crm"]);
        }

        [Fact]
        public void EndSessionRemovesSession()
        {
            // The binder is null because the step needs only the default session name.
            Run<EndSessionActivity>(null);
            Assert.Empty(Runtime.Sessions);
        }

        [Fact]
        public void CreateEntitySendsTypedValues()
        {
            // The account id is kept as a variable so the lookup below can name it as %account%.
            Runtime.Variables["account"] = Create("account", "name", "string", "Northwind");
            var id = Create("contact", "lastname", "string", "Doe", "numberofchildren", "int", "2", "creditlimit", "money", "10.5",
                "donotemail", "bool", "true", "birthdate", "datetime", "1990-04-01", "parentcustomerid_account", "lookup", "account:%account%");
            // The expected row shows each conversion: "2" becomes a long, "10.5" a double, "true"
            // a bool, the date a round-trip string at midnight, and the lookup the account id
            // after %account% is expanded.
            Assert.Equal(new object[] { id, "Doe", 2L, 10.5, true, "1990-04-01T00:00:00.0000000", Runtime.Variables["account"] }, Row("contact", id));
        }

        [Fact]
        public void UpdateEntityChangesRecord()
        {
            var id = Create("contact", "lastname", "string", "Doe");
            var binder = At(new UpdateEntityBinder { REntity = "contact", REntityId = id });
            // Type "String" in capitals is accepted, so type names are matched regardless of case.
            binder.Attribute.Add(new AttributeConstruct { LogicalName = "firstname", Type = "String", Value = "Jane" });
            Run<UpdateEntityActivity>(binder);
            // The untouched lastname stays, and firstname follows it in the row.
            Assert.Equal(new object[] { id, "Doe", "Jane" }, Row("contact", id));
        }

        [Fact]
        public void DeleteEntityRemovesRecord()
        {
            var id = Create("contact", "lastname", "string", "Doe");
            Run<DeleteEntityActivity>(At(new DeleteEntityBinder { REntity = "contact", REntityId = id }));
            Assert.Throws<InvalidOperationException>(() => Row("contact", id));
        }

        [Fact]
        public void GetEntityReadsColumns()
        {
            var id = Create("contact", "firstname", "string", "Jane", "lastname", "string", "Doe");
            Run<GetEntityActivity>(At(new GetEntityBinder { REntity = "contact", REntityId = id, Columns = "firstname", RDataset = "d" }));
            // Id comes first even though only firstname was asked for.
            Assert.Equal(new[] { "Id", "firstname" }, Runtime.Datasets["d"].Columns);
            Assert.Equal(new object[] { id, "Jane" }, Runtime.Datasets["d"].Rows[0]);
        }

        [Fact]
        public void ListEntityReadsColumns()
        {
            var id = Create("contact", "firstname", "string", "Jane", "lastname", "string", "Listed");
            Run<ListEntityActivity>(At(new ListEntityBinder { REntity = "contact", Columns = "lastname", RDataset = "d" }));
            Assert.Equal(new[] { "Id", "lastname" }, Runtime.Datasets["d"].Columns);
            // Contains rather than Equal, because records created by other tests on the same
            // server may also be listed.
            Assert.Contains(new object[] { id, "Listed" }, Runtime.Datasets["d"].Rows);
        }

        [Fact]
        public void ListEntityQueryWinsOverColumns()
        {
            var id = Create("contact", "firstname", "string", "Queried", "lastname", "string", "Doe");
            var query = "<fetch><entity name='contact'><attribute name='firstname'/><filter><condition attribute='firstname' operator='eq' value='Queried'/></filter></entity></fetch>";
            Run<ListEntityActivity>(At(new ListEntityBinder { REntity = "contact", Columns = "lastname", Query = query, RDataset = "d" }));
            // The fetch query picks firstname and filters down to one record, so the lastname
            // column is ignored.
            Assert.Equal(new[] { "Id", "firstname" }, Runtime.Datasets["d"].Columns);
            Assert.Equal(new object[] { id, "Queried" }, Assert.Single(Runtime.Datasets["d"].Rows));
        }

        [Fact]
        public void StartWorkflowStartsJobOnRecord()
        {
            var workflow = Create("workflow", "name", "string", "Welcome");
            var contact = Create("contact", "lastname", "string", "Doe");
            Run<StartWorkflowActivity>(At(new StartWorkflowBinder { RQWorkflowId = workflow, REntityId = contact, RResultVariable = "job" }));
            // The job row holds its id, the workflow's name and id, the target contact and a zero.
            Assert.Equal(new object[] { Runtime.Variables["job"], "Welcome", workflow, contact, 0L }, Row("asyncoperation", Runtime.Variables["job"]));
        }

        [Fact]
        public void UploadAttachmentAddsNoteToRecord()
        {
            var contact = Create("contact", "lastname", "string", "Doe");
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            Run<UploadAttachmentActivity>(At(new UploadAttachmentBinder { RSource = path, MimeType = "text/plain", REntity = "contact", REntityId = contact, RResultVariable = "note" }));
            var note = Row("annotation", Runtime.Variables["note"]);
            // Only columns 3 to 6 of the note are compared; they include the mime type given to
            // the step and the contact id.
            Assert.Equal(new object[] { "text/plain", "aGVsbG8=", true, contact }, new[] { note[3], note[4], note[5], note[6] });
        }

        [Fact]
        public void DownloadAttachmentWritesFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            // The note is made through the client directly, so only the download step is
            // exercised.
            var note = Client.UploadAttachment(path, "text/plain", Create("contact", "lastname", "string", "Doe"), "contact");
            // Overwriting the file with "old" shows whether the download really replaced it.
            File.WriteAllText(path, "old");
            Run<DownloadAttachmentActivity>(At(new DownloadAttachmentBinder { REntityId = note, RDestination = path, bOverwrite = true }));
            Assert.Equal("hello", File.ReadAllText(path));
        }

        [Fact]
        public void FailuresReachStepAsLowerCaseCrmFailed()
        {
            var e = Fails(CrmErrors.CrmFailed, () => Run<GetEntityActivity>(At(new GetEntityBinder { REntity = "contact", REntityId = "42" })));
            // Client errors reach the step prefixed with "CRM failed: ".
            Assert.Equal("CRM failed: contact with id = 42 does not exist", e.Message);
            e = Fails(CrmErrors.CrmFailed, () => Create("contact", "lastname", "Colour", "Doe"));
            // The unknown type 'Colour' is reported in lower case.
            Assert.Equal("CRM failed: attribute lastname has unknown type 'colour'", e.Message);
        }

        [Theory]
        [InlineData("OrganizationUri")]
        [InlineData("DiscoveryUri")]
        [InlineData("Office365")]
        [InlineData("Proxy")]
        public void DirectConnectionReachesRecords(string way)
        {
            // For the Proxy way the server name is under .invalid, which never resolves, so the
            // record can only be reached through the proxy.
            var binder = At(new CreateEntityBinder { REntity = "contact", RResultVariable = "id", Provider = ConnectionType.SpecifyConnectionDetails }, way == "Proxy" ? "crm.invalid" : null);
            binder.bAutoDiscover = way == "Proxy";
            // Without an organization URI, the DiscoveryUri way has to find the organization
            // through discovery.
            binder.OrganizationUri = way == "DiscoveryUri" ? null : $"http://{Server}/org";
            binder.DiscoveryUri = binder.HomeRealmUri = $"http://{Server}";
            binder.Office365 = way == "Office365";
            binder.ProxyType = way == "Proxy" ? ProxyType.CustomProxy : ProxyType.NoProxy;
            binder.ProxyServer = "127.0.0.1";
            // The proxy port is the Server port; for example, CRM_PORT 5555 gives 5555.
            binder.RProxyPort = new Uri("http://" + Server).Port;
            binder.Attribute.Add(new AttributeConstruct { LogicalName = "lastname", Type = "string", Value = way });
            // Session name null makes the step connect from its own binder rather than a stored
            // session.
            Run<CreateEntityActivity>(binder, null);
            // Column 1 is lastname, which holds the way's name.
            Assert.Equal(way, Row("contact", Runtime.Variables["id"])[1]);
        }
    }
}
