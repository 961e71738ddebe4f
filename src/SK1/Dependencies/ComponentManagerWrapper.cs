/*
 * Thin forwarder over the component manager singleton: each method passes its arguments unchanged
 * to the matching call on the manager, its instance factory or its plug-in cache, and returns that
 * result. The singleton is read once into a static readonly field when the class initializes, so
 * every instance shares it. SafetyDependencyRelocator holds one of these behind
 * IComponentManagerWrapper and uses it to look up types and create instances at exact versions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies
{
	[ConditionalActivateMessagesAttribute("AP.Safety")]
	internal class ComponentManagerWrapper : IComponentManagerWrapper
	{
		public ComponentManagerWrapper ()
		{
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public TypeInformation[] GetSystemTypes ()
		{
			return s_componentMgr.GetSystemTypes ();
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public Type InstanceFactoryGetPlugInType (Guid typeGuid, VersionConstraint versionConstraint, bool bExecutable)
		{
			// bExecutable is passed through as given; the relocator's HookGetPlugInType passes
			// true.
			return s_componentMgr.InstanceFactory.GetPlugInType (typeGuid, versionConstraint, bExecutable);
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public T InstanceFactoryCreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint)
		{
			// Exceptions from CreateInstance are not caught here, and the relocator's
			// HookCreateInstance rethrows them to its own caller.
			return s_componentMgr.InstanceFactory.CreateInstance<T> (typeGuid, versionConstraint);
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public T InstanceFactoryTryCreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint) where T : class
		{
			// Unlike CreateInstance this requires T to be a reference type, matching the class
			// constraint on the relocator hooks that call it.
			return s_componentMgr.InstanceFactory.TryCreateInstance<T> (typeGuid,versionConstraint);
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public TypeInformation PlugInCacheGetTypeInformation (Guid typeGuid, VersionConstraint versionConstraint)
		{
			return s_componentMgr.PlugInCache.GetTypeInformation (typeGuid, versionConstraint);
		}

		[SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
		public IEnumerable<Guid> PlugInCacheGetTypesFast (string stItfType, VersionConstraint versionConstraint)
		{
			// stItfType is a full type name, as the relocator passes typeof(T).FullName; it then
			// resolves the returned GUIDs one by one through PlugInCacheGetTypeInformation.
			return s_componentMgr.PlugInCache.GetTypesFast (stItfType, versionConstraint);
		}

		// Singleton of ComponentManager.
		// ONLY USE THIS VARIABLE FOR ACCESS TO OBSOLETE-MARKED ComponentManager-METHODS !!!
		// The plugin-dependency-hook plugin is the only plugin with the permission to use
		// this direct-access-methods. If a hook-plugin will us it, it will break the sandbox.
		private static readonly ComponentManager s_componentMgr = ComponentManager.Singleton;
	}
}
