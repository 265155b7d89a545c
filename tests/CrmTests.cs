/*
 * Base for the CRM tests. It runs a step type through its own plugin runtime with a binder and a
 * session name, and checks failures by their error code. At fills binders with connection details,
 * Create builds attribute lists for the create step, and Row reads records back through the client
 * stored under session "crm".
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Plugins.Crm.Runtime;
using AutoMate.Plugins.Runtime;
using System;
using Xunit;

namespace Tests
{
    // Runs steps as the host does, against the CRM stand-in that test.sh starts.
    public abstract class CrmTests
    {
        /// <summary>
        /// If CRM_PORT is unset, the address ends in a bare colon.
        /// </summary>
        protected static readonly string Server = "127.0.0.1:" + Environment.GetEnvironmentVariable("CRM_PORT");
        protected readonly CrmPluginRuntime Runtime = new CrmPluginRuntime();

        protected CrmClient Client => (CrmClient)Runtime.Sessions["crm"];

        protected void Run<TActivity>(object binder, string sessionName = "crm")
        {
            Runtime.Run(typeof(TActivity), new ExecuteArgs { Binder = binder, Parameters = { ["SessionName"] = sessionName } });
        }

        protected static ActivityException Fails(CrmErrors error, Action step)
        {
            // Assert.Throws matches the exact type, so a subclass of ActivityException would not
            // pass.
            var e = Assert.Throws<ActivityException>(step);
            Assert.Equal(error, (CrmErrors)e.Error);
            return e;
        }

        protected static T At<T>(T binder, string server = null) where T : CreateSessionBinder
        {
            binder.SessionName = "crm";
            binder.Protocol = "http";
            // A null server falls back to the shared Server address.
            binder.RServer = server ?? Server;
            binder.RUsername = "tester";
            binder.Password = "secret";
            binder.ROrganization = "org";
            binder.bAutoDiscover = true;
            return binder;
        }

        protected void Connect() => Run<CreateSessionActivity>(At(new CreateSessionBinder()));

        // Creates a record through the step from name, type, value triples and returns its id.
        protected string Create(string entity, params string[] attributes)
        {
            var binder = At(new CreateEntityBinder { REntity = entity, RResultVariable = "id" });
            // Attributes are read in threes, so a count not divisible by three indexes past the
            // array. For example, "name", "string", "Northwind" gives one attribute.
            for (var i = 0; i < attributes.Length; i += 3)
            {
                binder.Attribute.Add(new AttributeConstruct { LogicalName = attributes[i], Type = attributes[i + 1], Value = attributes[i + 2] });
            }
            Run<CreateEntityActivity>(binder);
            // The new id comes from the variable named in RResultVariable.
            return Runtime.Variables["id"];
        }

        protected object[] Row(string entity, string id) => Client.Get(entity, id, null).Rows[0];
    }
}
