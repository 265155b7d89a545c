/*
 * Opens a connected client from the binder's connection details and registers it under a session
 * name, so later activities can reuse it through GetCrmClient. The name is checked first, so a
 * blank name fails before any connection is attempted.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using System;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(CreateSessionActivity))]
	public class CreateSessionRuntime : CrmRuntime
	{
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as CreateSessionBinder;
            var sessionName = binder.SessionName;

            if (string.IsNullOrWhiteSpace(sessionName))
            {
                throw new ActivityException( CrmErrors.MissingSession, R.ErrorMissingSession);
            }

            var server = GetCrmServerConstruct(binder);

            Log(R.ActivityRunningCrmCreateSession, sessionName, server.ServerAddress);
            Progress = 30;

            // Connects at once. A connection failure surfaces as a CRM-failed ActivityException,
            // and no session is added.
            var client = GetCrmClientFromServer(server);
            Progress = 60;

            AddSession(sessionName, client, false);
            Progress = 90;
        }
	}
}
