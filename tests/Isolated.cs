using System;

namespace PELTELOR.ElreVia.SafetyVersion.Tests
{
	/// <summary>
	/// The add-on keeps static state per process: each scenario runs in a fresh AppDomain, through
	/// this runner created in it, and hands back plain strings.
	/// </summary>
	public class Isolated : MarshalByRefObject
	{
		public string[] Call(Func<string, string[]> scenario, string stCase)
		{
			return scenario(stCase);
		}

		public static string[] Run(Func<string, string[]> scenario, string stCase = null)
		{
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
			AppDomain domain = AppDomain.CreateDomain("scenario", null, setup);
			try
			{
				Isolated runner = (Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName);
				return runner.Call(scenario, stCase);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}
	}
}
