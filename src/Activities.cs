namespace AutoMate.Plugins.Crm.Activities.DynamicsCrm
{
    // The identities of the twelve CRM steps, named by their runtimes' ActivityRuntime attributes.
    public class CreateSessionActivity { }
    public class EndSessionActivity { }
    public class CreateEntityActivity { }
    public class UpdateEntityActivity { }
    public class DeleteEntityActivity { }
    public class GetEntityActivity { }
    public class ListEntityActivity { }
    public class GetAuditDataActivity { }
    public class EnableDisableAuditActivity { }
    public class StartWorkflowActivity { }
    public class UploadAttachmentActivity { }
    public class DownloadAttachmentActivity { }
}
