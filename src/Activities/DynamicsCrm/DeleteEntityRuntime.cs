/*
 * Deletes one record, identified by entity name and id, through a session or an inline connection.
 * The delete runs on a worker thread via ThreadExecution. An abort passes through unchanged, and
 * any other failure becomes a CRM-failed ActivityException.
 */
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(DeleteEntityActivity))]
    public class DeleteEntityRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as DeleteEntityBinder;
			var entityLogicalName = binder.REntity;
			var entityId = binder.REntityId;

			Log(R.ActivityRunningCrmDeleteEntity, entityLogicalName, entityId);

			var client = GetCrmClient(binder);
			Progress = 30;

			try
			{
				ThreadExecution.Execute(() =>
				{
					client.Delete(entityLogicalName, entityId);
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

			// Set only when the delete returned without error.
			Progress = 90;
		}
	}
}
