/*
 * Removes a named CRM session. Unlike the other CRM runtimes, it reads the name from the raw
 * parameters rather than a binder, and it makes no CRM call.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	[ActivityRuntime(Executes = typeof(EndSessionActivity))]
    public class EndSessionRuntime : ActivityRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
        {
			var parameters = args.Parameters;
			var sessionName = GetSessionName(parameters);

			// A blank name fails before anything is removed.
			if (string.IsNullOrWhiteSpace(sessionName))
			{
				throw new ActivityException( CrmErrors.MissingSession, R.ErrorMissingSession);
			}
			Progress = 30;

			Log(R.ActivityRunningCrmEndSession, sessionName);

			RemoveSession(sessionName);

			Progress = 60;
		}
	}
}
