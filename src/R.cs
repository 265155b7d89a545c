/*
 * Fixed English format strings with numbered placeholders for what the CRM steps log as they run
 * and for the text of their errors.
 */
namespace AutoMate.Resources.Plugins.Crm
{
    /// <summary>
    /// Log and error messages of the CRM steps, as format strings.
    /// </summary>
    public static class R
    {
        public const string ActivityRunningCrmCreateSession = "Creating CRM session '{0}' on server {1}";
        public const string ActivityRunningCrmEndSession = "Ending CRM session '{0}'";
        /// <summary>
        /// {0} is the entity name and {1} is the variable that receives the new id.
        /// </summary>
        public const string ActivityRunningCrmCreateEntity = "Creating a {0} record, its id into variable '{1}'";
        public const string ActivityRunningCrmUpdateEntity = "Updating {0} record {1}";
        public const string ActivityRunningCrmDeleteEntity = "Deleting {0} record {1}";
        /// <summary>
        /// {0} is the entity, {1} the record id and {2} the dataset name.
        /// </summary>
        public const string ActivityRunningCrmGetEntity = "Getting {0} record {1} into dataset '{2}'";
        /// <summary>
        /// Unlike the other dataset messages, this one takes the dataset name first as {0} and the
        /// entity second as {1}.
        /// </summary>
        public const string ActivityRunningCrmListEntity = "Listing into dataset '{0}' the {1} records";
        public const string ActivityRunningCrmGetAuditData = "Getting the audit data of {0} record {1} into dataset '{2}'";
        /// <summary>
        /// Four messages cover enabling or disabling auditing, for the organization or for one
        /// entity. Only the entity ones take an argument, {0}.
        /// </summary>
        public const string ActivityRunningCrmEnableAuditOrganization = "Enabling auditing of the organization";
        public const string ActivityRunningCrmEnableAuditEntity = "Enabling auditing of entity {0}";
        public const string ActivityRunningCrmDisableAuditOrganization = "Disabling auditing of the organization";
        public const string ActivityRunningCrmDisableAuditEntity = "Disabling auditing of entity {0}";
        public const string ActivityRunningCrmStartWorkflow = "Starting workflow {0}";
        public const string ActivityRunningCrmUploadAttachment = "Uploading '{0}' to {1} record {2}";
        public const string ActivityRunningCrmDownloadAttachment = "Downloading attachment {0} to '{1}'";
        /// <summary>
        /// Takes no arguments.
        /// </summary>
        public const string ErrorMissingSession = "A session name is required.";
        /// <summary>
        /// The names ending in _f each take a single {0}. In the two file messages it is the file
        /// path.
        /// </summary>
        public const string ErrorCrmFailed_f = "CRM failed: {0}";
        public const string ErrorFileNotExist_f = "File '{0}' does not exist.";
        public const string ErrorFileAlreadyExist_f = "File '{0}' already exists.";
    }
}
