/*
 * Creates one record of the configured entity and writes the new record's id to a result variable.
 * Attribute rows are filtered and expanded, a client comes from a named session or inline details
 * via GetCrmClient, and the create call runs on a worker thread through ThreadExecution so the
 * task stays responsive and can be aborted.
 */
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(CreateEntityActivity))]
	public class CreateEntityRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as CreateEntityBinder;
			var entityLogicalName = binder.REntity;
			var variableNameEntityId = binder.RResultVariable;

			var attrData = new List<AttributeConstruct>();
			
			foreach (var attr in binder.Attribute)
			{
				// The check uses the raw name and type, so a row with only a value is skipped,
				// while a row with a name but no type is kept.
				if (!string.IsNullOrEmpty(attr.LogicalName) || !string.IsNullOrEmpty(attr.Type))
				{
					var data = new AttributeConstruct
					{
						LogicalName = ExpandAutoMateString(attr.LogicalName),
						Type = ExpandAutoMateString(attr.Type),
						Value = ExpandAutoMateString(attr.Value)

					};
					attrData.Add(data);
				}
			}

			Log(R.ActivityRunningCrmCreateEntity, entityLogicalName, variableNameEntityId);

			var client = GetCrmClient(binder);
			Progress = 30;

			string entityId = string.Empty;

			try
			{
				ThreadExecution.Execute(() =>
				{
					entityId = client.Create(entityLogicalName, attrData);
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

			// Reached only on success, because GetException always throws.
			UpdateVariable(variableNameEntityId, entityId);
            Progress = 90;
		}
	}
}
