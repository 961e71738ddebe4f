/*
 * Runs the version check end to end, each scenario in its own AppDomain through Isolated.Run. A
 * scenario sets up the installation with Host, creates SafetyDependencyRelocator, in most cases
 * calls OnAllSystemInstancesAvailable afterwards, and asks SafetyVersionID for version strings,
 * returning them or the caught exception as text. The assertions then compare the strings, or
 * check that InvalidInstallationException names each broken requirement.
 */
using System;
using System.Reflection;
using System.Threading;
using PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies;
using PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck;
using Xunit;

namespace PELTELOR.ElreVia.SafetyVersion.Tests
{
	public class InstallationCheckTests
	{
		[Fact]
		public void MissingManifestsAreNamed()
		{
			// Start writes no manifests, so both files are missing; the single exception message
			// is expected to name both of them, not only the first.
			string[] result = Isolated.Run(stCase =>
			{
				Host.Start();
				new SafetyDependencyRelocator();
				return new[] { Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null)) };
			});

			Assert.StartsWith("InvalidInstallationException", result[0]);
			Assert.Contains("ELREVIA-manifest 'Default.manifest' not found", result[0]);
			Assert.Contains("Safety-manifest 'Default.safety.manifest' not found", result[0]);
		}

		[Fact]
		public void ValidInstallationGivesVersionStrings()
		{
			string[] result = Isolated.Run(stCase =>
			{
				Host.StartValid();
				new SafetyDependencyRelocator();
				new SafetyVersionID().OnAllSystemInstancesAvailable();
				return new[] {
					Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null)),
					Host.Catch(() => SafetyVersionID.GetFullVersionString("Other", "Platform X")),
					Host.Catch(() => SafetyVersionID.GetPartialVersionString(null)),
					Host.Catch(() => SafetyVersionID.GetFullVersionString("", null)),
					Host.Catch(() => SafetyVersionID.GetPartialVersionString(new string('x', 1025))) };
			});

			// With null arguments the names come from the manifests, 'Safety' and 'Platform 4';
			// given names replace them while the version stays 2.1.0.
			Assert.Equal("Safety V2.1.0 (Platform 4)", result[0]);
			Assert.Equal("Other V2.1.0 (Platform X)", result[1]);
			Assert.Equal("Safety V2.1.0", result[2]);
			// An empty name and one of 1025 characters are both expected to be rejected as out of
			// range.
			Assert.StartsWith("ArgumentOutOfRangeException", result[3]);
			Assert.StartsWith("ArgumentOutOfRangeException", result[4]);
		}

		[Fact]
		public void VersionAskedDuringTheChecksWaitsForThem()
		{
			string[] result = Isolated.Run(stCase =>
			{
				Host.StartValid();
				// The private static field serves as a signal: once it is set, the relocator on
				// the other thread has begun its checks, so the version is asked while they may
				// still be running.
				FieldInfo instance = typeof(SafetyVersionChecker).GetField("s_myInstance", BindingFlags.NonPublic | BindingFlags.Static);
				Thread loading = new Thread(() => new SafetyDependencyRelocator());
				loading.Start();
				// Spins with an empty body until the field is non-null.
				while (instance.GetValue(null) == null)
				{
				}
				string stVersion = Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null));
				loading.Join();
				return new[] { stVersion };
			});

			// The full valid string is expected, not an exception, so a caller arriving during the
			// checks gets their finished result.
			Assert.Equal("Safety V2.1.0 (Platform 4)", result[0]);
		}

		[Theory]
		[InlineData("schema", "- ELREVIA-manifest has invalid XML.|- Safety-manifest has invalid XML.")]
		[InlineData("signature", "Invalid Signature for ELREVIA-Manifest.|Invalid SafetySignature for Safety-Manifest.")]
		[InlineData("version", "- Plugin 'Platform Core' with Guid '" + Host.PlatformPlugIn + "' needs to be loaded in version '3.0.0.0'. Found '3.1.0.0' instead.")]
		[InlineData("title", "- Plugin 'Platform Core' with Guid '" + Host.PlatformPlugIn + "' expected but it is installed with deviant title: 'Core'.")]
		[InlineData("flag", "requires Flags 'Core' - missing Flags: 'Core'.")]
		[InlineData("mandatory", "- Plugin 'Platform Core' with Guid '" + Host.PlatformPlugIn + "' is mandatory (Version='3.0.0.0').")]
		[InlineData("unlisted", "- Plugin 'Safety Tool' with Guid 'abcdefab-0000-4000-8000-000000000001' is tagged with Safety-Flag '_SafetySIL3' but is not listed in Safety-Manifest.")]
		[InlineData("approval", "- The current Safety-version '2.1.0' is not approved for running on 'Platform 4', it is approved for: 'Platform 5'.|- The current Product 'Platform 4' is not approved for running Safety-version '2.1.0', it is approved for: '3.0.0'.")]
		public void InvalidInstallationIsReported(string stCase, string stExpected)
		{
			string[] result = Isolated.Run(InvalidInstallation, stCase);

			Assert.StartsWith("InvalidInstallationException", result[0]);
			// Expected messages are joined by '|' and checked one by one, so their order in the
			// exception message does not matter.
			foreach (string stMessage in stExpected.Split('|'))
			{
				Assert.Contains(stMessage, result[0]);
			}
		}

		private static string[] InvalidInstallation(string stCase)
		{
			Host.Start();
			// Only the 'mandatory' case leaves the platform plug-in out of the profile; every
			// other case keeps it in and breaks something else.
			bool bPlatformInProfile = stCase != "mandatory";
			Host.Install(Host.PlatformPlugIn, stCase == "version" ? "3.1.0.0" : "3.0.0.0", bPlatformInProfile, stCase == "title" ? "Core" : "Platform Core", stCase == "flag" ? "Other" : "Core");
			Host.Install(Host.SafetyPlugIn, "1.0.0.0", true, "Safety Editor", "_SafetySIL3");
			if (stCase == "unlisted")
			{
				// A third plug-in carrying the flag '_SafetySIL3' that neither manifest lists.
				Host.Install("{abcdefab-0000-4000-8000-000000000001}", "1.0.0.0", true, "Safety Tool", "Tool", "_SafetySIL3");
			}
			// Manifests are written valid in every case and then edited, so a case differs from
			// the valid setup only in the points below.
			Host.WriteValidManifests();
			switch (stCase)
			{
				case "schema":
					// Adds an unknown element inside General; both manifests are expected to be
					// reported as invalid XML.
					Host.EditManifest("Default.manifest", "</General>", "<Unknown /></General>");
					Host.EditManifest("Default.safety.manifest", "</General>", "<Unknown /></General>");
					break;
				case "signature":
					// Replaces the signature digits with 1, so the stored value no longer matches
					// the signed text.
					Host.EditManifest("Default.manifest", "<Signature>[0-9]+", "<Signature>1");
					Host.EditManifest("Default.safety.manifest", "<SafetySignature>[0-9]+", "<SafetySignature>1");
					break;
				case "approval":
					// Breaks approval in both directions: the ELREVIA manifest now approves safety
					// version 3.0.0, the safety manifest the product 'Platform 5'.
					Host.EditManifest("Default.manifest", "<SafetyVersion>2.1.0", "<SafetyVersion>3.0.0");
					Host.EditManifest("Default.safety.manifest", "<ApprovedForProducts><ProductTitle>Platform 4", "<ApprovedForProducts><ProductTitle>Platform 5");
					break;
			}
			// Created only after the files are final, so the checks read the edited manifests.
			new SafetyDependencyRelocator();
			return new[] { Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null)) };
		}

		[Theory]
		[InlineData("tight", "- Command already overloaded: Command 'SecondTightCustomization' with Guid '0c000000-0000-4000-8000-000000000003'")]
		[InlineData("loose", "- Command is missing IIsTightCommand-Attribute: Command 'LooseCustomization' with Guid '0c000000-0000-4000-8000-000000000004'")]
		public void WrongCommandCustomizationIsReported(string stCase, string stExpected)
		{
			string[] result = Isolated.Run(stCommandCase =>
			{
				Host.StartValid();
				// The original command comes from the platform plug-in and the customizations from
				// the safety plug-in, each at its profile version.
				Host.InstallType(typeof(OriginalCommand), Host.PlatformPlugIn, "3.0.0.0");
				Host.InstallType(typeof(TightCustomization), Host.SafetyPlugIn, "1.0.0.0");
				// The third type is either a second tight customization of the same command or a
				// loose one.
				Host.InstallType(stCommandCase == "tight" ? typeof(SecondTightCustomization) : typeof(LooseCustomization), Host.SafetyPlugIn, "1.0.0.0");
				new SafetyDependencyRelocator();
				new SafetyVersionID().OnAllSystemInstancesAvailable();
				return new[] { Host.Catch(() => SafetyVersionID.GetFullVersionString(null, null)) };
			}, stCase);

			Assert.StartsWith("InvalidInstallationException", result[0]);
			Assert.Contains(stExpected, result[0]);
		}
	}
}
