/*
 * Sets up the component manager for tests the way a host would: fresh temporary folders, plug-ins
 * and types added to the plug-in cache, exact version constraints in the active profile, and the
 * profile's two manifests written as XML with CRC-32 signatures. A scenario calls Start or
 * StartValid first, then Install and InstallType, then WriteManifests, and may break a written
 * manifest afterwards with EditManifest. Context and the command classes are inputs that the hook
 * and command tests pass in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Force.Crc32;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.Components;

// The tests assembly acts as a certified safety plug-in (its version is set in the project file).
[assembly: PlugInGuid(PELTELOR.ElreVia.SafetyVersion.Tests.Host.TestsPlugIn)]

namespace PELTELOR.ElreVia.SafetyVersion.Tests
{
	/// <summary>
	/// Plays the host: fills the stand-in's settings and writes signed manifests.
	/// </summary>
	internal static class Host
	{
		/// <summary>
		/// Used both in the assembly-level PlugInGuidAttribute above and as a plug-in guid in
		/// manifest rows, so the tests assembly counts as this plug-in.
		/// </summary>
		internal const string TestsPlugIn = "{5af6d3c8-0c4e-4b4a-9e1d-3f2a1b7c9d01}";
		internal const string PlatformPlugIn = "{11111111-2222-3333-4444-555555555555}";
		internal const string SafetyPlugIn = "{66666666-7777-8888-9999-aaaaaaaaaaaa}";
		internal const string DPlugIn = "{d0d0d0d0-0000-4000-8000-000000000001}";
		/// <summary>
		/// An empty row list for WriteManifests: the XML still gets the empty element, while the
		/// signed text gets nothing for that part.
		/// </summary>
		internal static readonly string[][] None = new string[0][];

		internal static ComponentManager Cm
		{
			get { return ComponentManager.Singleton; }
		}

		internal static string ManifestPath(string stFile)
		{
			// Manifests sit beside the profiles folder, not in it: for a profiles folder X they go
			// to X_Manifests, the folder that Start creates.
			return Path.Combine(Cm.ProfilesFolder + "_Manifests", stFile);
		}

		/// <summary>
		/// Fresh folders, the active profile 'Default', nothing installed.
		/// </summary>
		internal static void Start()
		{
			// A new guid-named root under the temp folder on each call, so a scenario never sees
			// files left by another.
			string stRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Cm.ProfilesFolder = Path.Combine(stRoot, "Profiles");
			Cm.ActiveProfileName = "Default";
			Cm.PlugInsFolder = Path.Combine(stRoot, "PlugIns");
			// Only the manifests folder is created; the plug-ins folder is left to tests that
			// write assembly files into it.
			Directory.CreateDirectory(Cm.ProfilesFolder + "_Manifests");
		}

		internal static void Install(string stGuid, string stVersion, bool bInProfile, string stTitle, params string[] flags)
		{
			// Each call adds one entry, so a second call with the same guid and another version
			// installs a second version beside the first.
			Cm.PlugInCache.PlugIns.Add(new PlugInInformation(new PlugInName(new Guid(stGuid), new Version(stVersion)), stTitle, flags));
			if (bInProfile)
			{
				// Putting a plug-in in the profile pins it to exactly this version; a later call
				// for the same guid with bInProfile true replaces the constraint, so the last such
				// call wins.
				Cm.ActiveProfile.VersionConstraints[new Guid(stGuid)] = new ExactVersionConstraint(new Version(stVersion));
			}
		}

		internal static void InstallType(Type type, string stGuid, string stVersion)
		{
			// TypeInformation reads the type guid from the type's TypeGuidAttribute, so the type
			// must carry one; the plug-in name only ties it to a plug-in version.
			Cm.PlugInCache.Types.Add(new TypeInformation(type, new PlugInName(new Guid(stGuid), new Version(stVersion))));
		}

		/// <summary>
		/// The valid installation: one requirement in each manifest, each met by the profile.
		/// </summary>
		internal static void StartValid()
		{
			Start();
			// Both plug-ins are installed in the profile with the very versions, titles and flags
			// that WriteValidManifests requires; the broken-installation tests change one of these
			// values at a time.
			Install(PlatformPlugIn, "3.0.0.0", true, "Platform Core", "Core");
			Install(SafetyPlugIn, "1.0.0.0", true, "Safety Editor", "_SafetySIL3");
			WriteValidManifests();
		}

		/// <summary>
		/// The valid installation's manifests, without mappings.
		/// </summary>
		internal static void WriteValidManifests()
		{
			WriteManifests(new[] { new[] { PlatformPlugIn, "Platform Core", "3.0.0.0", "mandatory", "Core" } },
			               new[] { new[] { SafetyPlugIn, "Safety Editor", "1.0.0.0", "mandatory", "_SafetySIL3" } }, None, None, None);
		}

		/// <summary>
		/// Writes both manifests of the profile, signed as the checker expects. Requirements are
		/// {guid, title, version, relevance, flags}; assemblies {guid, name, title, version};
		/// types {type guid, plug-in guid, name}; interfaces {name, type guids}.
		/// </summary>
		internal static void WriteManifests(string[][] elreviaRequirements, string[][] safetyRequirements, string[][] assemblies, string[][] types, string[][] interfaces)
		{
			string nl = Environment.NewLine;
			string stElrevia = "Platform 4." + nl + "2.1.0." + nl + CrcText(elreviaRequirements);
			string stSafety = "Safety|V2.1.0." + nl + "Platform 4." + nl + CrcText(safetyRequirements);
			// The dependency signature covers assemblies, types and interfaces in that order, with
			// their guids lower-cased; a type row is signed as type guid, name, plug-in guid, an
			// order that differs from its XML, and interface guid lists are signed as given.
			string stDependencies = string.Concat(assemblies.Select(a => "MapAss_" + a[0].ToLower() + "|" + a[1] + "|" + a[2] + "|" + a[3] + "." + nl))
				+ string.Concat(types.Select(t => "MapTyp_" + t[0].ToLower() + "|" + t[2] + "|" + t[1].ToLower() + "." + nl))
				+ string.Concat(interfaces.Select(i => "MapItf_" + i[0] + "|Guids_" + i[1] + "." + nl));

			// Header values, requirements and signature must change together to stay consistent,
			// which is why EditManifest on a single value is enough to break a manifest.
			File.WriteAllText(ManifestPath("Default.manifest"),
				"<Configuration><ELREVIA><General><ProductTitle>Platform 4</ProductTitle><ApprovedForSafetyVersions><SafetyVersion>2.1.0</SafetyVersion></ApprovedForSafetyVersions></General>"
				+ RequirementsXml(elreviaRequirements) + "<Protection><Signature>" + Crc(stElrevia) + "</Signature></Protection></ELREVIA></Configuration>");
			// Carries two signatures: SafetySignature over its header and requirements,
			// DependencySignature over the mapping lists; the three mapping elements are written
			// even when a list is empty.
			File.WriteAllText(ManifestPath("Default.safety.manifest"),
				"<Configuration><SafetySIL3><General><ProductName>Safety</ProductName><ProductVersion>2.1.0</ProductVersion><ApprovedForProducts><ProductTitle>Platform 4</ProductTitle></ApprovedForProducts></General>"
				+ RequirementsXml(safetyRequirements) + "<DependencyMappings>"
				+ Xml("MappedAssemblies", assemblies.Select(a => Xml("MappedAssembly", Xml("MapAssPluginGuid", a[0]), Xml("MapAssAssemblyName", a[1]), Xml("MapAssAssemblyTitle", a[2]), Xml("MapAssAssemblyVersion", a[3]))).ToArray())
				+ Xml("MappedTypes", types.Select(t => Xml("MappedType", Xml("MapTypGuid", t[0]), Xml("MapTypPluginGuid", t[1]), Xml("MapTypName", t[2]))).ToArray())
				+ Xml("MappedInterfaces", interfaces.Select(i => Xml("MappedInterface", Xml("MapItfInterfaceName", i[0]), Xml("MapItfImplementingTypeGuids", i[1]))).ToArray())
				+ "</DependencyMappings><Protection><SafetySignature>" + Crc(stSafety) + "</SafetySignature><DependencySignature>" + Crc(stDependencies) + "</DependencySignature></Protection></SafetySIL3></Configuration>");
		}

		/// <summary>
		/// Replaces what the regular expression finds in a manifest.
		/// </summary>
		internal static void EditManifest(string stFile, string stOld, string stNew)
		{
			// stOld is a regular expression, not plain text, so '.', '[' and similar characters
			// act as pattern syntax; every match in the file is replaced.
			File.WriteAllText(ManifestPath(stFile), Regex.Replace(File.ReadAllText(ManifestPath(stFile)), stOld, stNew));
		}

		private static string CrcText(string[][] requirements)
		{
			// An empty list gives an empty string, so with None the signed text is only the header
			// lines.
			return string.Concat(requirements.Select(r => string.Join("|", r) + "." + Environment.NewLine));
		}

		private static string RequirementsXml(string[][] requirements)
		{
			// Each row needs at least five fields: the guid goes into the guid attribute, the rest
			// into child elements in the order title, version, relevance, flags.
			return Xml("Requirements", requirements.Select(r => "<PluginRequirement guid=\"" + r[0] + "\">" + Xml("Title", r[1]) + Xml("Version", r[2]) + Xml("Relevance", r[3]) + Xml("Flags", r[4]) + "</PluginRequirement>").ToArray());
		}

		private static string Xml(string stName, params string[] content)
		{
			// Content is inserted as given, without escaping; with no content the element is
			// written as an empty pair of tags.
			return "<" + stName + ">" + string.Concat(content) + "</" + stName + ">";
		}

		private static uint Crc(string stText)
		{
			// CRC-32 over the text's ASCII bytes, continued from a fixed start value instead of
			// zero.
			return Crc32Algorithm.Append(2966444798u, Encoding.ASCII.GetBytes(stText));
		}

		internal static string Catch(Func<string> call)
		{
			try
			{
				return call();
			}
			catch (Exception ex)
			{
				// A thrown exception becomes 'TypeName: message', so a scenario in another
				// AppDomain hands back plain strings and assertions can test the exception type by
				// prefix.
				return ex.GetType().Name + ": " + ex.Message;
			}
		}
	}

	/// <summary>
	/// What the host hands to the hook: the asking class and the member holding the dependency.
	/// </summary>
	internal class Context : IComponentModelContext
	{
		internal Context(Type callingType, string stMember)
		{
			CallingType = callingType;
			// Looks only for a non-public instance field, so a property, a public field or an
			// unknown name leaves Member null.
			Member = callingType.GetField(stMember, BindingFlags.Instance | BindingFlags.NonPublic);
		}

		public Type CallingType { get; }
		public MemberInfo Member { get; }
	}

	/// <summary>
	/// The command that both tight customizations and the loose one name as their original.
	/// </summary>
	[TypeGuid("{0c000000-0000-4000-8000-000000000001}")]
	public class OriginalCommand
	{
	}

	[TypeGuid("{0c000000-0000-4000-8000-000000000002}")]
	public class TightCustomization : ICustomizedCommand, IIsTightCommandCustomization
	{
		public Guid OriginalCommandGuid
		{
			get { return new Guid("{0c000000-0000-4000-8000-000000000001}"); }
		}
	}

	/// <summary>
	/// Inherits both interfaces and the original command guid but has its own type guid, so
	/// together with TightCustomization it gives the same command a second tight customization.
	/// </summary>
	[TypeGuid("{0c000000-0000-4000-8000-000000000003}")]
	public class SecondTightCustomization : TightCustomization
	{
	}

	/// <summary>
	/// Customizes the same command without IIsTightCommandCustomization.
	/// </summary>
	[TypeGuid("{0c000000-0000-4000-8000-000000000004}")]
	public class LooseCustomization : ICustomizedCommand
	{
		public Guid OriginalCommandGuid
		{
			get { return new Guid("{0c000000-0000-4000-8000-000000000001}"); }
		}
	}
}
