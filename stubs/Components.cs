// Stand-in for the host platform's component manager (the platform itself is not part of this
// project). It holds only the members that the add-on calls, plus plain settings that a host would
// have, so that the example and the tests can play the host. It routes no lookup through hooks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.Core.Components
{
	public class ComponentManager
	{
		private static readonly ComponentManager s_singleton = new ComponentManager();

		public static ComponentManager Singleton
		{
			get { return s_singleton; }
		}

		public string ProfilesFolder { get; set; }
		public string ActiveProfileName { get; set; }
		public string PlugInsFolder { get; set; }

		public Profile ActiveProfile { get; } = new Profile();
		public PlugInCache PlugInCache { get; } = new PlugInCache();
		public InstanceFactory InstanceFactory { get; } = new InstanceFactory();

		/// <summary>
		/// Every installed type carrying a SystemInterfaceAttribute, at the version the profile picks.
		/// </summary>
		public TypeInformation[] GetSystemTypes()
		{
			return PlugInCache.Types.Where(ti => ti.Type.IsDefined(typeof(SystemInterfaceAttribute), false))
				.Select(ti => ti.TypeGuid).Distinct()
				.Select(g => PlugInCache.GetTypeInformation(g, null))
				.Where(ti => ti != null).ToArray();
		}
	}

	public class Profile
	{
		/// <summary>
		/// The profile's version constraint per plug-in guid; a plug-in not listed is not in the profile.
		/// </summary>
		public Dictionary<Guid, VersionConstraint> VersionConstraints { get; } = new Dictionary<Guid, VersionConstraint>();

		public VersionConstraint GetVersionConstraint(Guid plugInGuid)
		{
			VersionConstraint versionConstraint;
			return VersionConstraints.TryGetValue(plugInGuid, out versionConstraint) ? versionConstraint : null;
		}
	}

	public abstract class VersionConstraint
	{
		/// <summary>
		/// The version among the given ones that fits, or null.
		/// </summary>
		public abstract Version FindVersionFast(IEnumerable<Version> versions);
	}

	public class ExactVersionConstraint : VersionConstraint
	{
		private readonly Version _version;

		public ExactVersionConstraint(Version version)
		{
			_version = version;
		}

		public override Version FindVersionFast(IEnumerable<Version> versions)
		{
			return versions.FirstOrDefault(v => v == _version);
		}
	}

	public class PlugInName
	{
		public PlugInName(Guid guid, Version version)
		{
			Guid = guid;
			Version = version;
		}

		public Guid Guid { get; }
		public Version Version { get; }
	}

	public class PlugInInformation
	{
		public PlugInInformation(PlugInName name, string title, params string[] plugInKeyFlags)
		{
			Name = name;
			Title = title;
			PlugInKeyFlags = plugInKeyFlags;
		}

		public PlugInName Name { get; }
		public string Title { get; }
		public string[] PlugInKeyFlags { get; }

		public IEnumerable<string> PlugInKeyFlagsFast
		{
			get { return PlugInKeyFlags; }
		}
	}

	public class OwningPlugInComponent
	{
		public OwningPlugInComponent(PlugInName plugInName)
		{
			PlugInName = plugInName;
		}

		public PlugInName PlugInName { get; }
	}

	/// <summary>
	/// A type installed under one version of a plug-in; its type guid comes from its TypeGuidAttribute.
	/// </summary>
	public class TypeInformation
	{
		public TypeInformation(Type type, PlugInName plugInName)
		{
			Type = type;
			OwningComponent = new OwningPlugInComponent(plugInName);
		}

		public Type Type { get; }
		public OwningPlugInComponent OwningComponent { get; }

		public Guid TypeGuid
		{
			get { return ((TypeGuidAttribute)Type.GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid; }
		}

		public string AssemblyName
		{
			get { return Type.Assembly.FullName; }
		}
	}

	public class PlugInCache
	{
		/// <summary>
		/// Each plug-in installed, one entry per version.
		/// </summary>
		public List<PlugInInformation> PlugIns { get; } = new List<PlugInInformation>();
		/// <summary>
		/// Each type installed under a plug-in version.
		/// </summary>
		public List<TypeInformation> Types { get; } = new List<TypeInformation>();

		public IEnumerable<Guid> GetPlugInsFast()
		{
			return PlugIns.Select(p => p.Name.Guid).Distinct().ToList();
		}

		public IEnumerable<Version> GetPlugInVersionsFast(Guid plugInGuid)
		{
			return PlugIns.Where(p => p.Name.Guid == plugInGuid).Select(p => p.Name.Version).ToList();
		}

		public PlugInInformation GetPlugInInformation(PlugInName plugInName)
		{
			return PlugIns.FirstOrDefault(p => p.Name.Guid == plugInName.Guid && p.Name.Version == plugInName.Version);
		}

		/// <summary>
		/// Picks among the versions installed for the type guid; a null constraint means the version
		/// that the active profile picks for the owning plug-in. Null where no version fits.
		/// </summary>
		public TypeInformation GetTypeInformation(Guid typeGuid, VersionConstraint versionConstraint)
		{
			List<TypeInformation> candidates = Types.Where(ti => ti.TypeGuid == typeGuid).ToList();
			if (candidates.Count == 0)
			{
				return null;
			}
			VersionConstraint vc = versionConstraint ?? ComponentManager.Singleton.ActiveProfile.GetVersionConstraint(candidates[0].OwningComponent.PlugInName.Guid);
			Version version = vc == null ? null : vc.FindVersionFast(candidates.Select(ti => ti.OwningComponent.PlugInName.Version));
			return candidates.FirstOrDefault(ti => ti.OwningComponent.PlugInName.Version == version);
		}

		/// <summary>
		/// The type guids whose type, as picked by the constraint, implements the interface of that full name.
		/// </summary>
		public IEnumerable<Guid> GetTypesFast(string stItfType, VersionConstraint versionConstraint)
		{
			return Types.Select(ti => ti.TypeGuid).Distinct()
				.Where(g => GetTypeInformation(g, versionConstraint)?.Type.GetInterface(stItfType) != null).ToList();
		}
	}

	public class InstanceFactory
	{
		public Type GetPlugInType(Guid typeGuid, VersionConstraint versionConstraint, bool bExecutable)
		{
			return ComponentManager.Singleton.PlugInCache.GetTypeInformation(typeGuid, versionConstraint)?.Type;
		}

		public T CreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint)
		{
			Type type = GetPlugInType(typeGuid, versionConstraint, true);
			if (type == null)
			{
				throw new ArgumentException("No type with guid '" + typeGuid + "' fits the version constraint.");
			}
			return (T)Activator.CreateInstance(type, true);
		}

		public T TryCreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint) where T : class
		{
			Type type = GetPlugInType(typeGuid, versionConstraint, true);
			return type == null ? null : (T)Activator.CreateInstance(type, true);
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public class TypeGuidAttribute : Attribute
	{
		public TypeGuidAttribute(string stGuid)
		{
			Guid = new Guid(stGuid);
		}

		public Guid Guid { get; }
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public class PlugInGuidAttribute : Attribute
	{
		public PlugInGuidAttribute(string stGuid)
		{
			Guid = new Guid(stGuid);
		}

		public Guid Guid { get; }
	}

	/// <summary>
	/// Marks a type that the host creates once as a system instance.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SystemInterfaceAttribute : Attribute
	{
		public SystemInterfaceAttribute(string stInterface)
		{
		}
	}

	/// <summary>
	/// The host calls this on each system instance once all of them exist.
	/// </summary>
	public interface ISystemInstanceRequiresInitialization
	{
		void OnAllSystemInstancesAvailable();
	}
}
