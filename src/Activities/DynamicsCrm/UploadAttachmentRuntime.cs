/*
 * Uploads a local file as an attachment to one entity record and stores the new attachment id in a
 * variable. The file's existence is checked before any connection is made, and the upload runs on
 * a worker thread through ThreadExecution.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using System.IO;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(UploadAttachmentActivity))]
    public class UploadAttachmentRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as UploadAttachmentBinder;
			var attachment = binder.RSource;
			// Passed to the client as given, with no validation here.
			var mimeType = binder.MimeType;
			var entityLogicalName = binder.REntity;
			var entityId = binder.REntityId;
			var variableNameReturn = binder.RResultVariable;

			Log(R.ActivityRunningCrmUploadAttachment, attachment, entityLogicalName, entityId);

			// Checked before GetCrmClient, so a missing file fails with its own error code and no
			// connection is opened.
			if (File.Exists(attachment) == false)
			{
				throw new ActivityException( CrmErrors.AttachmentNotExist, R.ErrorFileNotExist_f, attachment);
			}

			var client = GetCrmClient(binder);
			Progress = 30;

			string attachmentId = string.Empty;

			try
			{
				ThreadExecution.Execute(() =>
				{
					attachmentId = client.UploadAttachment(attachment, mimeType, entityId, entityLogicalName);
				}, this);
			}
			catch (AmAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				GetException(ex, null);
			}

			UpdateVariable(variableNameReturn, attachmentId);
            Progress = 90;
		}
	}
}
