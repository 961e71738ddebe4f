using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies;
using PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck;
using PELTELOR.ElreVia.SafetyVersion.VersionDialog;

namespace SafetyVersionHost
{
	/// <summary>
	/// Plays the host's part: loads the add-on the way the platform does and shows its version.
	/// Arguments: the profiles folder, the profile name, the plug-ins folder.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: SafetyVersionHost.exe <profiles folder> <profile name> <plug-ins folder>");
				return 2;
			}

			ComponentManager.Singleton.ProfilesFolder = args[0];
			ComponentManager.Singleton.ActiveProfileName = args[1];
			ComponentManager.Singleton.PlugInsFolder = args[2];

			// The platform creates its hooks first, then its system instances, and tells them when all exist.
			new SafetyDependencyRelocator();
			new SafetyVersionID().OnAllSystemInstancesAvailable();

			string stFullVersion;
			try
			{
				stFullVersion = SafetyVersionID.GetFullVersionString(null, null);
				Console.WriteLine(stFullVersion);
				Console.WriteLine(SafetyVersionID.GetPartialVersionString(null));
			}
			catch (InvalidInstallationException ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}

			using (SafetyVersionDialog dialog = new SafetyVersionDialog())
			{
				dialog.VersionText = stFullVersion;
				Application.Run(dialog);
			}
			return 0;
		}
	}
}
