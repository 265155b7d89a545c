// Stand-in for the automation host's task player: `Host.exe <plug-in.dll> <task.xml>` plays each
// child element of the task as a step of that plug-in, then prints the variables and datasets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AutoMate.Plugins.Runtime
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var plugin = Assembly.LoadFrom(args[0]);
            var types = plugin.GetTypes();
            var runtime = (AmRuntime)Activator.CreateInstance(
                types.Single(t => t.GetCustomAttribute<PluginAttribute>() != null));
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                runtime.Abort();
            };

            foreach (var step in XDocument.Load(args[1]).Root.Elements())
            {
                var name = step.Name.LocalName;
                var parameters = step.Attributes().ToDictionary(a => a.Name.LocalName, a => runtime.Expand(a.Value));
                var binderType = types.FirstOrDefault(t => t.Name == name + "Binder");
                object binder = null;
                if (binderType != null)
                {
                    binder = Fill(Activator.CreateInstance(binderType), parameters);
                    // Rows are left unexpanded: the runtime expands them itself.
                    foreach (var row in step.Elements())
                    {
                        var list = (IList)binderType.GetProperty(row.Name.LocalName).GetValue(binder);
                        list.Add(Fill(Activator.CreateInstance(list.GetType().GetGenericArguments()[0]),
                            row.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)));
                    }
                }

                try
                {
                    runtime.Run(types.Single(t => t.Name == name + "Activity"),
                        new ExecuteArgs { Parameters = parameters, Binder = binder });
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0} failed: {1}: {2}", name, (e as ActivityException)?.Error ?? (object)e.GetType().Name, e.Message);
                    return 1;
                }
            }

            foreach (var variable in runtime.Variables)
            {
                Console.WriteLine("{0} = {1}", variable.Key, variable.Value);
            }
            foreach (var dataset in runtime.Datasets)
            {
                Console.WriteLine("{0}: {1}", dataset.Key, string.Join(" | ", dataset.Value.Columns));
                foreach (var row in dataset.Value.Rows)
                {
                    Console.WriteLine("  " + string.Join(" | ", row));
                }
            }
            return 0;
        }

        // Sets the target's same-named string, int, bool and enum properties.
        private static object Fill(object target, IDictionary<string, string> values)
        {
            foreach (var value in values)
            {
                var property = target.GetType().GetProperty(value.Key);
                var type = property?.PropertyType;
                property?.SetValue(target, type.IsEnum ? Enum.Parse(type, value.Value, true) : Convert.ChangeType(value.Value, type));
            }
            return target;
        }
    }
}
