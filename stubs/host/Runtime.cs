// Stand-in for the automation host's runtime SDK: only what the CRM plug-in calls, kept plain
// for a console. It is not the host itself.
using AutoMate.Plugins.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AutoMate.Plugins.Runtime
{
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }

    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }

    public class AmAbortException : Exception
    {
    }

    public class ActivityException : Exception
    {
        public ActivityException(Enum error, string format, params object[] args)
            : base(string.Format(format, args))
        {
            Error = error;
        }

        public Enum Error { get; }
    }

    public class ExecuteArgs
    {
        public IDictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public object Binder { get; set; }
    }

    // One task's state: its variables, datasets and sessions, and whether it is being aborted.
    public class AmRuntime
    {
        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
        public Dictionary<string, DataSet> Datasets { get; } = new Dictionary<string, DataSet>();
        public Dictionary<string, object> Sessions { get; } = new Dictionary<string, object>();
        public bool IsAborting { get; private set; }

        public void Abort()
        {
            IsAborting = true;
        }

        // Runs one step through the plug-in's runtime class that executes the activity.
        public void Run(Type activity, ExecuteArgs args)
        {
            var type = GetType().Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activity);
            var runtime = (ActivityRuntime)Activator.CreateInstance(type);
            runtime.Host = this;
            runtime.Execute(args);
        }

        // Replaces each %name% by that variable's value; unknown names stay as written.
        public string Expand(string text)
        {
            return text == null ? null : Regex.Replace(text, "%([^%]+)%",
                m => Variables.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
        }
    }

    public abstract class ActivityRuntime
    {
        internal AmRuntime Host;

        public int Progress { get; set; }
        public bool IsTaskAborting => Host.IsAborting;

        protected abstract void ExecuteStep(ExecuteArgs args);

        internal void Execute(ExecuteArgs args) => ExecuteStep(args);

        // A console has no message loop to pump.
        public void PumpMessages()
        {
        }

        protected void Log(string format, params object[] args) => Console.WriteLine(format, args);
        protected string GetCredentialValue(string credential) => credential;
        protected string ExpandAutoMateString(string text) => Host.Expand(text);
        protected void UpdateVariable(string name, string value) => Host.Variables[name] = value;
        protected void CreateDataset(string name, DataSet dataset) => Host.Datasets[name] = dataset;
        protected void AddSession(string name, object session, bool shared) => Host.Sessions[name] = session;
        protected void RemoveSession(string name) => Host.Sessions.Remove(name);

        protected object GetSession(string name)
        {
            return name != null && Host.Sessions.TryGetValue(name, out var session)
                ? session
                : throw new KeyNotFoundException($"No session named '{name}'");
        }

        protected string GetSessionName(IDictionary<string, string> parameters)
        {
            return parameters.TryGetValue("SessionName", out var name) ? name : null;
        }
    }
}
