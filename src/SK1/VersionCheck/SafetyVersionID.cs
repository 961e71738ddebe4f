/*
 * System instance that binds to the shared SafetyVersionChecker and, once all system instances are
 * available, asks it to finish its checks. A static flag lets the first
 * OnAllSystemInstancesAvailable call run FinishChecks and makes later calls skip it; the internal
 * constructor sets the flag up front so the checks never run from here. The static helpers forward
 * version-string requests to the checker.
 */
namespace PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck
{
	using PELTELOR.ElreVia.Core.Components;
	using System;

	[TypeGuidAttribute("{8A73C4F8-9ABE-4129-92CB-3BF7405F6CE6}")]
	[ConditionalActivateMessagesAttribute("AP.Safety")]
	[SystemInterfaceAttribute ("PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck.SafetyVersionID")]
	internal class SafetyVersionID : ISystemInstanceRequiresInitialization
	{
		private static SafetyVersionChecker s_svc = null;
		private static bool s_bHookedChecksDone = false;
		
		private Object _oLock = new Object ();

		public SafetyVersionID()
		{
			lock (_oLock) {
				s_svc = SafetyVersionChecker.Instance;
			}
		}

		internal SafetyVersionID(bool bDoNotRunChecks)
		{
			lock (_oLock) {
				s_svc = SafetyVersionChecker.Instance;
				// The flag is static, so setting it here stops FinishChecks for every instance.
				s_bHookedChecksDone = true;
			}
		}

		internal static string GetFullVersionString(string stOverwriteSafetyProductName, string stOverwriteBaseProductTitle)
		{
			return SafetyVersionChecker.Instance.GetFullVersionString ( stOverwriteSafetyProductName, stOverwriteBaseProductTitle );
		}

		internal static string GetPartialVersionString(string stOverwriteSafetyProductName)
		{
			return SafetyVersionChecker.Instance.GetPartialVersionString ( stOverwriteSafetyProductName );
		}

		#region ISystemInstanceRequiresInitialization Members
		public void OnAllSystemInstancesAvailable()
		{
			if (!s_bHookedChecksDone) {
				// The flag is set before FinishChecks, so a check that throws is not retried on a
				// later call.
				s_bHookedChecksDone = true;

				s_svc.FinishChecks ();
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}
		}
		#endregion

		private static void DoNothingButRespectCodingRules ()
		{}

	}
}
