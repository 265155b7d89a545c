/*
 * Downloads a CRM attachment for an entity id to a local path, both read from the binder, after
 * logging the run. If the overwrite flag is off and the file exists, it throws before any client
 * is created; otherwise the download runs through ThreadExecution, with progress set to 30 before
 * it and 90 after.
 */
namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
    using System.IO;
    using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
    using AutoMate.Plugins.Crm.Client;
    using AutoMate.Plugins.Crm.Activities.DynamicsCrm;
    using AutoMate.Plugins.Crm.Actions;
    using AutoMate.Plugins.Runtime;
    using AutoMate.Resources.Plugins.Crm;

    /// <summary>
    /// AutoMate Activity DownloadAttachmentRuntime: Implements DownloadAttachmentRuntime activity
    /// </summary>
    [ActivityRuntime(Executes = typeof(DownloadAttachmentActivity))]
    public class DownloadAttachmentRuntime : CrmRuntime
    {
        /// <summary>
        /// ExecuteStep: Execute the activity
        /// </summary>
        /// <param name="args">arguments for CRM2011 downloadattachment action</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as DownloadAttachmentBinder;
            var entityId = binder.REntityId;
            var destination = binder.RDestination;
            var overwrite = binder.bOverwrite;
            Log(R.ActivityRunningCrmDownloadAttachment, entityId, destination);
            // The check comes before GetCrmClient, so a file that already exists fails the step
            // without contacting the server.
            if (!overwrite && File.Exists(destination))
            {
                throw new ActivityException(CrmErrors.LocalFileExistError, R.ErrorFileAlreadyExist_f, destination);
            }
            CrmClient client = GetCrmClient(binder);
            Progress = 30;
            try
            {
                ThreadExecution.Execute(() => { client.DownloadAttachment(entityId, destination); }, this);
            }
            catch (AmAbortException)
            {
                // Abort exceptions are rethrown unchanged so that the general handler below does
                // not pass a cancellation to GetException.
                throw;
            }
            catch (System.Exception ex)
            {
                GetException(ex, null);
            }
            Progress = 90;
        }
    }
}
