/*
 * Turns auditing on or off for the organization, one entity, or both, as selected in the binder.
 * It logs each selected target, obtains a client, then makes the selected calls in one
 * worker-thread run.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(EnableDisableAuditActivity))]
	public class EnableDisableAuditRuntime : CrmRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var binder = args.Binder as EnableDisableAuditBinder;
			var action = binder.Action;

			var enableOrganizationAuditing = true;
			var enableEntityAuditing = true;

			// Both flags start true, so any action other than Disabling enables auditing.
			if (action == AuditAction.Disabling)
			{
				enableOrganizationAuditing = false;
				enableEntityAuditing = false;
			}

			var organization = binder.bAuditOrganization;
			var entity = binder.bAuditEntity;
			var entityLogicalName = string.Empty;
			// The entity name is read only when entity auditing is selected; otherwise it stays
			// empty.
			if (entity)
				entityLogicalName = binder.REntity;

			if (action == AuditAction.Enabling)
			{
				if (organization) Log(R.ActivityRunningCrmEnableAuditOrganization);
				if (entity ) Log(R.ActivityRunningCrmEnableAuditEntity, entityLogicalName);
			}
			else
			{
				if (organization) Log(R.ActivityRunningCrmDisableAuditOrganization);
				if (entity) Log(R.ActivityRunningCrmDisableAuditEntity, entityLogicalName);
			}

			CrmClient client = GetCrmClient(binder);


			Progress = 30;

			try
			{
				ThreadExecution.Execute(() =>
				{
					if (organization) client.EnableOrganizationAuditing(enableOrganizationAuditing);
					// The organization call runs before the entity call. With neither target
					// selected, no call is made, but the client is still obtained.
					if (entity) client.EnableEntityAuditing(entityLogicalName, enableEntityAuditing);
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

			Progress = 90;
		}
	}
}
