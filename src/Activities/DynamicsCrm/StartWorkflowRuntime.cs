/*
 * Starts a workflow against one entity record and writes the returned async job id to a result
 * variable. The call runs on a worker thread through ThreadExecution, and only the workflow id is
 * logged.
 */
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(StartWorkflowActivity))]
	public class StartWorkflowRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as StartWorkflowBinder;
			var workflowId = binder.RQWorkflowId;
			var entityId = binder.REntityId;
			var variableNameReturn = binder.RResultVariable;

			Log(R.ActivityRunningCrmStartWorkflow, workflowId);

			var client = GetCrmClient(binder);
			Progress = 30;

			string asyncJobId = string.Empty;

			try
			{
				ThreadExecution.Execute(() =>
				{
					asyncJobId = client.RunWorkflow(workflowId, entityId);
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

			// Runs only when the call succeeded. A failure has already thrown from GetException,
			// so the variable is never set to the empty default.
			UpdateVariable(variableNameReturn, asyncJobId);
            Progress = 90;
		}
	}
}
