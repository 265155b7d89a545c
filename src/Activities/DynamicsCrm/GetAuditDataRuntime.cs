/*
 * Reads the audit records of one entity record into a dataset variable. The query runs on a worker
 * thread via ThreadExecution, and the dataset is created even when the client returns nothing.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using System;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(GetAuditDataActivity))]
	public class GetAuditDataRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as GetAuditDataBinder;
			var entityLogicalName = binder.REntity;
			var entityId = binder.REntityId;
			var variableNameDataset = binder.RDataset;

			Log(R.ActivityRunningCrmGetAuditData, entityLogicalName, entityId, variableNameDataset);

			var client = GetCrmClient(binder);
			Progress = 30;

			DataSet resultDataset = null;

			try
			{
				ThreadExecution.Execute(() =>
				{
					resultDataset = client.GetAuditRecords(entityLogicalName, entityId);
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

			// A null result becomes an empty dataset with a single Id column, so the variable is
			// always created. Failures never reach here, because GetException throws.
			if (resultDataset == null)
			{
				resultDataset = new DataSet(new[] { "Id" });
			}

			Progress = 85;
			CreateDataset(variableNameDataset, resultDataset);
			Progress = 90;
		}
	}
}
