/*
 * Names the error kinds of the CRM steps and the two directions of an audit switch.
 */
namespace AutoMate.Plugins.Crm.Actions
{
    public enum CrmErrors
    {
        MissingSession,
        CrmFailed,
        LocalFileExistError,
        AttachmentNotExist
    }

    public enum AuditAction
    {
        Enabling,
        Disabling
    }
}
