// Stand-in for another component's safety colours (not part of this project): a plain light safety colour.
using System.Drawing;

namespace APEnvironment.SafetyColors
{
	public static class Colors
	{
		public static Color SafetyColorLight
		{
			get { return Color.FromArgb(255, 240, 160); }
		}
	}
}
