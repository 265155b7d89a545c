/*
 * Defines what a CRM step may ask of a server. Record ids are passed and returned as text,
 * attributes as AttributeConstruct lists and query results as DataSets. In DynamicsCrmClient,
 * Connect must run before any other call, since it sets up the HTTP client and the API root.
 */
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Plugins.Types;
using System.Collections.Generic;

namespace AutoMate.Plugins.Crm.Client
{
    /// <summary>
    /// With AdvancedQuery, DynamicsCrmClient sends the query as FetchXML and ignores columns. With
    /// NoQueryColumnsFilter it uses only the comma-separated columns, where blank means all
    /// columns.
    /// </summary>
    public enum QueryType
    {
        NoQueryColumnsFilter,
        AdvancedQuery
    }

    /// <summary>
    /// What the CRM steps ask of a CRM server; ids are passed and returned as text.
    /// </summary>
    public abstract class CrmClient
    {
        public abstract void Connect();
        public abstract string Create(string entityLogicalName, List<AttributeConstruct> attributes);
        public abstract void Update(string entityLogicalName, string entityId, List<AttributeConstruct> attributes);
        public abstract void Delete(string entityLogicalName, string entityId);
        public abstract DataSet Get(string entityLogicalName, string entityId, string columns);
        public abstract DataSet List(string entityLogicalName, QueryType queryType, string columns, string query);
        public abstract DataSet GetAuditRecords(string entityLogicalName, string entityId);
        public abstract void EnableOrganizationAuditing(bool enable);
        public abstract void EnableEntityAuditing(string entityLogicalName, bool enable);
        public abstract string RunWorkflow(string workflowId, string entityId);
        /// <summary>
        /// Returns the id of the new attachment, not of the record it is linked to.
        /// </summary>
        public abstract string UploadAttachment(string path, string mimeType, string entityId, string entityLogicalName);
        public abstract void DownloadAttachment(string attachmentId, string destination);
    }
}
