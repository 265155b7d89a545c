namespace AutoMate.Plugins.Crm
{
    /// <summary>
    /// The plug-in's definition, named by CrmPluginRuntime's Plugin attribute.
    /// </summary>
    public class CrmPlugin
    {
    }
}
