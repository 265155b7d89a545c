/*
 * Updates an existing record with the attribute rows from the binder. Rows are filtered and
 * expanded before the client is obtained, and the update runs on a worker thread via
 * ThreadExecution. Nothing is written back to a variable.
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
	[ActivityRuntime(Executes = typeof(UpdateEntityActivity))]
	public class UpdateEntityRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as UpdateEntityBinder;
			var entityLogicalName = binder.REntity;
			var entityId = binder.REntityId;


			var attrData = new List<AttributeConstruct>();
			
			foreach (var attr in binder.Attribute)
			{
				// Filtering checks the unexpanded name and type. A row is kept if either is
				// non-empty, and then all three of its fields are expanded.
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

			Log(R.ActivityRunningCrmUpdateEntity, entityLogicalName, entityId);

			var client = GetCrmClient(binder);
			Progress = 30;

			try
			{
				ThreadExecution.Execute(() =>
				{
					client.Update(entityLogicalName, entityId, attrData);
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
			
			// Reached only after a successful update.
			Progress = 90;
		}
	}
}
