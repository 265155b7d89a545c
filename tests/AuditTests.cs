/*
 * Checks auditing end to end against a live server, using the EnableDisableAudit and GetAuditData
 * steps. Between audit switches it edits a contact's last name, then counts the audit rows
 * returned. Each test switches organization and contact auditing itself, so its result rests on
 * when its record changes fall relative to those switches.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Constructs;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    // Auditing is one switch of the organization, so these run one after another.
    public class AuditTests : CrmTests
    {
        public AuditTests()
        {
            // xUnit builds a new instance for each test, so Connect runs once per test.
            Connect();
        }

        /// <summary>
        /// Switches both scopes together: the whole organization and the contact entity.
        /// </summary>
        private void Audit(AuditAction action) => Run<EnableDisableAuditActivity>(At(new EnableDisableAuditBinder { Action = action, bAuditOrganization = true, bAuditEntity = true, REntity = "contact" }));

        private void Rename(string id, string name)
        {
            Client.Update("contact", id, new List<AttributeConstruct> { new AttributeConstruct { LogicalName = "lastname", Type = "string", Value = name } });
        }

        [Fact]
        public void EnableDisableAuditSwitchesAuditRows()
        {
            // The record is created before auditing is on and renamed to Poe after it is off. So
            // only the rename to Roe should leave an audit row.
            var id = Create("contact", "lastname", "string", "Doe");
            Audit(AuditAction.Enabling);
            Rename(id, "Roe");
            Audit(AuditAction.Disabling);
            Rename(id, "Poe");
            Assert.Single(Client.GetAuditRecords("contact", id).Rows);
        }

        [Fact]
        public void GetAuditDataReadsRecordHistory()
        {
            // Auditing is on before the create, so both the create and the rename are audited,
            // giving two rows.
            Audit(AuditAction.Enabling);
            var id = Create("contact", "lastname", "string", "Doe");
            Rename(id, "Roe");
            Audit(AuditAction.Disabling);
            Run<GetAuditDataActivity>(At(new GetAuditDataBinder { REntity = "contact", REntityId = id, RDataset = "d" }));
            var rows = Runtime.Datasets["d"].Rows;
            // The cells are longs because Json.NET reads JSON integers as Int64 and ToDataSet
            // stores a JValue's own value. Positions 3 and 7 follow the property order of the
            // audit records the server returns.
            Assert.Equal(new object[] { 1L, 2L }, new[] { rows[0][3], rows[1][3] });
            Assert.Equal("lastname", rows[1][7]);
        }
    }
}
