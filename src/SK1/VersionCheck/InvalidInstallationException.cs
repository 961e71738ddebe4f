/*
 * Message-only exception: the constructor hands its text straight to ApplicationException and adds
 * no state.
 */
namespace PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck
{
    using PELTELOR.ElreVia.Core.Components;
    using System;

	[ConditionalActivateMessagesAttribute("AP.Safety")]
	public class InvalidInstallationException : ApplicationException
	{
		public InvalidInstallationException(string stMessage) : base (stMessage)
		{
		}
	}
}
