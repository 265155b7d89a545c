/*
 * Holds each CRM step's settings as plain properties. CreateSessionBinder carries the server,
 * login and proxy details, and ServerControlBinder adds Provider. Each step's binder then adds its
 * own entity, id, column, query, file and result-name fields on top. Because every step binder
 * derives from ServerControlBinder, each step carries a full set of connection fields next to its
 * own. Attribute rows are kept as lists of AttributeConstruct.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Constructs;
using System.Collections.Generic;

namespace AutoMate.Plugins.Crm.Binders.DynamicsCrm
{
    public enum ConnectionType
    {
        Session,
        SpecifyConnectionDetails
    }

    public class CreateSessionBinder
    {
        public string SessionName { get; set; }
        public string Protocol { get; set; }
        public string RServer { get; set; }
        public bool Office365 { get; set; }
        public string RUsername { get; set; }
        public string Password { get; set; }
        public string DomainName { get; set; }
        public string ROrganization { get; set; }
        public bool bAutoDiscover { get; set; }
        public string DiscoveryUri { get; set; }
        public string OrganizationUri { get; set; }
        public string HomeRealmUri { get; set; }
        public AuthType AuthType { get; set; }
        /// <summary>
        /// Defaults to 120 when not set. Every other number and flag in these binders starts at 0
        /// or false, and every string starts at null.
        /// </summary>
        public int RTimeout { get; set; } = 120;
        public ProxyType ProxyType { get; set; }
        public string ProxyServer { get; set; }
        public int RProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
    }

    /// <summary>
    /// Adds only the choice of connection to the session fields. Every step binder below derives
    /// from it.
    /// </summary>
    public class ServerControlBinder : CreateSessionBinder
    {
        public ConnectionType Provider { get; set; }
    }

    public class CreateEntityBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string RResultVariable { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so rows can be added to it directly. Each row
        /// gives a logical name, a type and a value as text.
        /// </summary>
        public List<AttributeConstruct> Attribute { get; set; } = new List<AttributeConstruct>();
    }

    public class UpdateEntityBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string REntityId { get; set; }
        public List<AttributeConstruct> Attribute { get; set; } = new List<AttributeConstruct>();
    }

    public class DeleteEntityBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string REntityId { get; set; }
    }

    public class GetEntityBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string REntityId { get; set; }
        public string Columns { get; set; }
        public string RDataset { get; set; }
    }

    public class ListEntityBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string Columns { get; set; }
        public string Query { get; set; }
        public string RDataset { get; set; }
    }

    public class GetAuditDataBinder : ServerControlBinder
    {
        public string REntity { get; set; }
        public string REntityId { get; set; }
        public string RDataset { get; set; }
    }

    public class EnableDisableAuditBinder : ServerControlBinder
    {
        public AuditAction Action { get; set; }
        public bool bAuditOrganization { get; set; }
        public bool bAuditEntity { get; set; }
        public string REntity { get; set; }
    }

    public class StartWorkflowBinder : ServerControlBinder
    {
        public string RQWorkflowId { get; set; }
        public string REntityId { get; set; }
        public string RResultVariable { get; set; }
    }

    public class UploadAttachmentBinder : ServerControlBinder
    {
        public string RSource { get; set; }
        public string MimeType { get; set; }
        public string REntity { get; set; }
        public string REntityId { get; set; }
        public string RResultVariable { get; set; }
    }

    public class DownloadAttachmentBinder : ServerControlBinder
    {
        public string REntityId { get; set; }
        public string RDestination { get; set; }
        public bool bOverwrite { get; set; }
    }
}
