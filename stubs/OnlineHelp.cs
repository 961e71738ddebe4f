// Stand-in for the host platform's online help attribute (the platform itself is not part of this project).
using System;

namespace PELTELOR.ElreVia.Core.OnlineHelp
{
	[AttributeUsage(AttributeTargets.Class)]
	public class AssociatedOnlineHelpTopicAttribute : Attribute
	{
		public AssociatedOnlineHelpTopicAttribute(string stTopic)
		{
		}
	}
}
