using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies;
using PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck;
using Xunit;

namespace PELTELOR.ElreVia.SafetyVersion.Tests
{
	public class RelocatorTests
	{
		internal const string DType = "{d7d7d7d7-0000-4000-8000-000000000001}";
		internal const string DExtraType = "{d7d7d7d7-0000-4000-8000-000000000002}";
		internal const string OtherType = "{d7d7d7d7-0000-4000-8000-000000000003}";
		internal const string OwnType = "{d7d7d7d7-0000-4000-8000-000000000004}";

		/// <summary>
		/// Contexts for SafetyCaller's two fields: the dependency typed ICloneable and the one on
		/// its own class OwnService.
		/// </summary>
		private static readonly Context s_ctxDependency = new Context(typeof(SafetyCaller), "_dService");
		private static readonly Context s_ctxOwn = new Context(typeof(SafetyCaller), "_own");

		/// <summary>
		/// D is installed in 1.0.0.0 and 2.0.0.0 (the profile's), the tests plug-in in its own
		/// version and in a newer one (the profile's); the safety manifest pins D at 1.0.0.0 and the
		/// tests plug-in at its own version. Each error case breaks the mapping in one way.
		/// </summary>
		private static SafetyDependencyRelocator Setup(string stCase)
		{
			Host.Start();
			Host.Install(Host.TestsPlugIn, "1.5.0.0", false, "Safety Tests");
			Host.Install(Host.TestsPlugIn, "1.6.0.0", true, "Safety Tests");
			Host.Install(Host.DPlugIn, "1.0.0.0", false, "D");
			Host.Install(Host.DPlugIn, "2.0.0.0", true, "D");
			Host.Install(Host.PlatformPlugIn, "3.0.0.0", true, "Platform Core");
			// DService1 and DService2 share D's type guid, so a plain cache lookup picks DService2
			// through the profile, while the tests expect DService1 from the pinned 1.0.0.0.
			Host.InstallType(typeof(DService1), Host.DPlugIn, "1.0.0.0");
			Host.InstallType(typeof(DService2), Host.DPlugIn, "2.0.0.0");
			Host.InstallType(typeof(DExtra), Host.DPlugIn, "2.0.0.0");
			Host.InstallType(typeof(OtherSystemType), Host.PlatformPlugIn, "3.0.0.0");
			Host.InstallType(typeof(OwnService), Host.TestsPlugIn, "1.5.0.0");

			List<string[]> assemblies = new List<string[]> { new[] { Host.TestsPlugIn, "PELTELOR.ElreVia.SafetyVersion.Tests", "Safety Tests", "1.5.0.0" }, new[] { Host.DPlugIn, "D", "D", "1.0.0.0" } };
			List<string[]> types = new List<string[]> { new[] { DType, Host.DPlugIn, "D.Service" }, new[] { DExtraType, Host.DPlugIn, "D.Extra" } };
			// The 'interface' case appends, after ';', a second guid that no type row lists.
			string[][] interfaces = { new[] { "System.ICloneable", stCase == "interface" ? DType + ";{e1e1e1e1-0000-4000-8000-000000000001}" : DType } };
			if (stCase == "unprofiled")
			{
				// E is never installed, so this row names an assembly the profile lacks in every
				// version.
				assemblies.Add(new[] { "{e0e0e0e0-0000-4000-8000-000000000001}", "E", "E", "1.0.0.0" });
			}
			if (stCase == "type")
			{
				// This type row points at a plug-in guid that no assembly row lists.
				types.Add(new[] { "{e2e2e2e2-0000-4000-8000-000000000001}", "{f0f0f0f0-0000-4000-8000-000000000001}", "F.Type" });
			}
			Host.WriteManifests(Host.None, Host.None, assemblies.ToArray(), types.ToArray(), interfaces);
			// One empty file per mapped assembly; the 'file' case skips D's.
			foreach (string[] a in assemblies.Where(a => stCase != "file" || a[0] != Host.DPlugIn))
			{
				// Guid.ToString() gives the bare lower-case guid without braces, so the path is
				// PlugInsFolder, guid, version, then name plus '.dll'.
				string stFolder = Path.Combine(Host.Cm.PlugInsFolder, new Guid(a[0]).ToString(), a[3]);
				Directory.CreateDirectory(stFolder);
				File.WriteAllText(Path.Combine(stFolder, a[1] + ".dll"), string.Empty);
			}
			if (stCase == "signature")
			{
				// Breaks only the dependency signature, leaving the two requirement signatures
				// valid.
				Host.EditManifest("Default.safety.manifest", "<DependencySignature>[0-9]+", "<DependencySignature>1");
			}
			// Created last, once manifests and files exist.
			return new SafetyDependencyRelocator();
		}

		private static string Found(bool bRetVal, object result)
		{
			return bRetVal + " " + Describe(result);
		}

		/// <summary>
		/// The type's name, for type information with its plug-in version; for an instance its type's name.
		/// </summary>
		private static string Describe(object result)
		{
			TypeInformation ti = result as TypeInformation;
			// A Type is used as it is, type information gives its Type, any other object its
			// runtime type, and null stays null.
			Type type = result as Type ?? (ti != null ? ti.Type : result == null ? null : result.GetType());
			// Only type information gets '@version', which shows the plug-in version the hook
			// picked.
			return (type == null ? "null" : type.Name) + (ti != null ? "@" + ti.OwningComponent.PlugInName.Version : string.Empty);
		}

		/// <summary>
		/// A caller in another plug-in, which the safety manifest does not map.
		/// </summary>
		private static Type OtherPlugInCaller()
		{
			// An assembly built at runtime whose PlugInGuidAttribute names a plug-in that no
			// mapping lists, so the calling type belongs to an unmapped plug-in.
			CustomAttributeBuilder plugInGuid = new CustomAttributeBuilder(typeof(PlugInGuidAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "{abcdef00-0000-4000-8000-000000000009}" });
			AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("OtherPlugIn"), AssemblyBuilderAccess.Run, new[] { plugInGuid });
			// The defined type has no fields, so Context finds no '_dService' and its Member is
			// null.
			return assembly.DefineDynamicModule("OtherPlugIn").DefineType("OtherCaller").CreateType();
		}

		[Fact]
		public void TypeLookupIsRelocated()
		{
			string[] result = Isolated.Run(stCase =>
			{
				SafetyDependencyRelocator hook = Setup(stCase);
				Type type;
				TypeInformation ti;
				return new[] {
					Found(hook.HookGetPlugInType(new Guid(DType), s_ctxDependency, out type), type),
					Found(hook.HookGetTypeInformation(new Guid(DType), s_ctxDependency, out ti), ti),
					Found(hook.HookGetPlugInType(new Guid(OwnType), s_ctxOwn, out type), type),
					Found(hook.HookGetTypeInformation(new Guid(OwnType), s_ctxOwn, out ti), ti),
					Found(hook.HookGetPlugInType(new Guid(DType), new Context(OtherPlugInCaller(), "_dService"), out type), type) };
			});

			Assert.Equal(new[] { "True DService1", "True DService1@1.0.0.0", "True OwnService", "True OwnService@1.5.0.0", "False null" }, result);
		}

		[Fact]
		public void TypeListsAreRelocated()
		{
			string[] result = Isolated.Run(stCase =>
			{
				SafetyDependencyRelocator hook = Setup(stCase);
				IEnumerable<Guid> guids;
				IEnumerable<TypeInformation> systemTypes;
				bool bTypes = hook.HookGetTypes(typeof(ICloneable), s_ctxDependency, out guids);
				bool bSystemTypes = hook.HookGetSystemTypes(s_ctxDependency, out systemTypes);
				return new[] { bTypes + " " + string.Join(";", guids), bSystemTypes + " " + string.Join(";", systemTypes.Select(Describe)) };
			});

			Assert.Equal(new[] { "True " + new Guid(DType), "True DService1@1.0.0.0;OtherSystemType@3.0.0.0" }, result);
		}

		[Fact]
		public void InstancesAreCreatedInThePinnedVersion()
		{
			string[] result = Isolated.Run(stCase =>
			{
				SafetyDependencyRelocator hook = Setup(stCase);
				ICloneable instance;
				return new[] {
					Found(hook.HookCreateInstance(new Guid(DType), s_ctxDependency, out instance), instance),
					Found(hook.HookTryCreateInstance(new Guid(DExtraType), s_ctxDependency, out instance), instance) };
			});

			Assert.Equal(new[] { "True DService1", "True null" }, result);
		}

		[Fact]
		public void SystemInstancesAreRelocatedAndCached()
		{
			string[] result = Isolated.Run(stCase =>
			{
				SafetyDependencyRelocator hook = Setup(stCase);
				ICloneable first, second;
				OwnService own, ownAgain;
				// Each dependency is asked for twice; ReferenceEquals shows whether the second
				// call returns the very object of the first.
				bool bFirst = hook.HookTryGetSystemInstance(s_ctxDependency, out first);
				hook.HookTryGetSystemInstance(s_ctxDependency, out second);
				bool bOwn = hook.HookTryGetSystemInstance(s_ctxOwn, out own);
				hook.HookTryGetSystemInstance(s_ctxOwn, out ownAgain);
				return new[] { Found(bFirst, first) + " " + ReferenceEquals(first, second), Found(bOwn, own) + " " + ReferenceEquals(own, ownAgain) };
			});

			Assert.Equal(new[] { "True DService1 True", "True OwnService True" }, result);
		}

		[Theory]
		[InlineData("unprofiled", "- Assembly with Guid '{e0e0e0e0-0000-4000-8000-000000000001}' (E) for DependencyRelocation not found in current profile in any version.")]
		[InlineData("type", "- PluginGuid '{f0f0f0f0-0000-4000-8000-000000000001}' for Type: Guid='{e2e2e2e2-0000-4000-8000-000000000001}', TypeName='F.Type' not found in MappedAssemblies.")]
		[InlineData("interface", "- Mapping for interface 'System.ICloneable' lists Guids unknown to DependencyMappings: Guids='{e1e1e1e1-0000-4000-8000-000000000001}'.")]
		[InlineData("file", "- Expected assembly '" + Host.DPlugIn + "' not found at: '")]
		[InlineData("signature", ": Invalid DependencySignature for Safety-Manifest.")]
		public void BrokenMappingIsReportedAndNoHookRelocates(string stCase, string stExpected)
		{
			string[] result = Isolated.Run(stMappingCase =>
			{
				SafetyDependencyRelocator hook = Setup(stMappingCase);
				Type type;
				TypeInformation ti;
				IEnumerable<Guid> guids;
				IEnumerable<TypeInformation> systemTypes;
				ICloneable instance;
				// Every hook is called once, so the expected row of 'False' shows that none of
				// them relocates once the mapping is broken.
				bool[] hooks = {
					hook.HookGetPlugInType(new Guid(DType), s_ctxDependency, out type),
					hook.HookGetTypeInformation(new Guid(DType), s_ctxDependency, out ti),
					hook.HookGetTypes(typeof(ICloneable), s_ctxDependency, out guids),
					hook.HookGetSystemTypes(s_ctxDependency, out systemTypes),
					hook.HookCreateInstance(new Guid(DType), s_ctxDependency, out instance),
					hook.HookTryCreateInstance(new Guid(DType), s_ctxDependency, out instance),
					hook.HookTryGetSystemInstance(s_ctxDependency, out instance) };
				// The version is asked after the hooks; its exception message must name the broken
				// mapping.
				return new[] { Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null)), string.Join(" ", hooks) };
			}, stCase);

			Assert.StartsWith("InvalidInstallationException", result[0]);
			Assert.Contains(stExpected, result[0]);
			Assert.Equal("False False False False False False False", result[1]);
		}
	}

#pragma warning disable 169
	/// <summary>
	/// A class of the safety plug-in, holding a dependency on D's service and one on its own class.
	/// </summary>
	internal class SafetyCaller
	{
		/// <summary>
		/// Never assigned; Context reads only the field's name and type through reflection.
		/// </summary>
		private ICloneable _dService;
		private OwnService _own;
	}
#pragma warning restore 169

	/// <summary>
	/// DService1 and DService2 share this type guid, so the chosen plug-in version decides which
	/// class a lookup returns.
	/// </summary>
	[TypeGuid(RelocatorTests.DType)]
	[SystemInterface("System.ICloneable")]
	public class DService1 : ICloneable
	{
		public object Clone()
		{
			return this;
		}
	}

	[TypeGuid(RelocatorTests.DType)]
	[SystemInterface("System.ICloneable")]
	public class DService2 : DService1
	{
	}

	[TypeGuid(RelocatorTests.DExtraType)]
	public class DExtra : DService1
	{
	}

	/// <summary>
	/// Installed only under the platform plug-in, which the mappings leave out.
	/// </summary>
	[TypeGuid(RelocatorTests.OtherType)]
	[SystemInterface("OtherSystemType")]
	public class OtherSystemType
	{
	}

	/// <summary>
	/// Installed only under the tests plug-in's 1.5.0.0.
	/// </summary>
	[TypeGuid(RelocatorTests.OwnType)]
	public class OwnService
	{
	}
}
