/*
 * Fetches one record by entity name and id, limited to the binder's columns, and stores it as a
 * dataset variable. The fetch runs on a worker thread through ThreadExecution, so progress
 * advances and an abort can stop it.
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
	[ActivityRuntime(Executes = typeof(GetEntityActivity))]
	public class GetEntityRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as GetEntityBinder;
			var entityLogicalName = binder.REntity;
			var entityId = binder.REntityId;
			// Passed to the client as given; empty or blank columns are not checked here.
			var specifiedColumns = binder.Columns;
			var variableNameDataset = binder.RDataset;

			Log(R.ActivityRunningCrmGetEntity, entityLogicalName, entityId, variableNameDataset);

			var client = GetCrmClient(binder);
			Progress = 30;

			DataSet resultDataset = null;

			try
			{
				ThreadExecution.Execute(() =>
				{
					resultDataset = client.Get(entityLogicalName, entityId, specifiedColumns);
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

			// A null result becomes an empty dataset with only an Id column, so the variable
			// exists afterwards.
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
