/*
 * Lists records of an entity into a dataset variable, using either a free-text query or an
 * optional column list. The query type and columns are chosen before the client is obtained, and
 * then the list call runs on a worker thread via ThreadExecution.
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
	[ActivityRuntime(Executes = typeof(ListEntityActivity))]
	public class ListEntityRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as ListEntityBinder;
			var entityLogicalName = binder.REntity;
			var specifiedColumns = string.Empty;
			var queryType = QueryType.NoQueryColumnsFilter;
			var queryText = binder.Query;

			// A non-empty query wins: the columns are then ignored and sent empty. Without a
			// query, non-blank columns are passed, but the type stays NoQueryColumnsFilter.
			if (!string.IsNullOrEmpty(queryText))
			{
				queryType = QueryType.AdvancedQuery;
			}
			else if (!string.IsNullOrWhiteSpace(binder.Columns))
			{
				specifiedColumns = binder.Columns;
			}

			var variableNameDataset = binder.RDataset;

			Log(R.ActivityRunningCrmListEntity, variableNameDataset, entityLogicalName);

			var client = GetCrmClient(binder);

			Progress = 30;

			DataSet resultDataset = null;

			try
			{
				ThreadExecution.Execute(() =>
				{
					resultDataset = client.List(entityLogicalName, queryType, specifiedColumns, queryText);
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

			// A null result still yields a dataset with only an Id column.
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
