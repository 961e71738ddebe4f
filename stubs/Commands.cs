// Stand-in for the host platform's command interfaces (the platform itself is not part of this project).
using System;

namespace PELTELOR.ElreVia.Core.Commands
{
	/// <summary>
	/// A command that overrides another one.
	/// </summary>
	public interface ICustomizedCommand
	{
		Guid OriginalCommandGuid { get; }
	}

	/// <summary>
	/// Marks a customized command as a tight customization.
	/// </summary>
	public interface IIsTightCommandCustomization
	{
	}
}
