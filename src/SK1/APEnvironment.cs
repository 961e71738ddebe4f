using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.SafetyVersion.SK1
{
	/// <summary>
	/// The add-on's link to the platform; every member asks the component manager for the version
	/// that the active profile picks.
	/// </summary>
	[ConditionalActivateMessagesAttribute("AP.Safety")]
	internal static class APEnvironment
	{
		/// <summary>
		/// Type guids of all customized commands the platform knows.
		/// </summary>
		internal static IEnumerable<Guid> CustomizedCommands
		{
			get { return ComponentManager.Singleton.PlugInCache.GetTypesFast (typeof(ICustomizedCommand).FullName, null); }
		}

		internal static Type GetTheType (Guid typeGuid)
		{
			return ComponentManager.Singleton.InstanceFactory.GetPlugInType (typeGuid, null, true);
		}

		internal static ICustomizedCommand TryCreateCustomizedCommand (Guid typeGuid)
		{
			return ComponentManager.Singleton.InstanceFactory.TryCreateInstance<ICustomizedCommand> (typeGuid, null);
		}

		internal static object TryCreateObject (Guid typeGuid)
		{
			return ComponentManager.Singleton.InstanceFactory.TryCreateInstance<object> (typeGuid, null);
		}

		internal static TypeInformation GetTypeInformation (Guid typeGuid)
		{
			return ComponentManager.Singleton.PlugInCache.GetTypeInformation (typeGuid, null);
		}
	}
}
