/*
 * Runtime entry point that ties the CRM plugin definition to the host, exposed to COM through a
 * dual class interface.
 */
using AutoMate.Plugins.Runtime;
using System.Runtime.InteropServices;

namespace AutoMate.Plugins.Crm.Runtime
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("98B9F6EA-0D62-475A-9589-E002C082D3D2")]
	[Plugin(DefinedBy = typeof(CrmPlugin))]
	public class CrmPluginRuntime : AmRuntime
	{
	}
}
