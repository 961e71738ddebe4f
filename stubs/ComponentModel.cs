// Stand-in for the host platform's component model interfaces (the platform itself is not part of
// this project): the hook that the host calls for every plug-in lookup, and the context it passes.
using System;
using System.Collections.Generic;
using System.Reflection;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.ComponentModel
{
	public interface IComponentModelContext
	{
		/// <summary>
		/// The class that asks for the dependency.
		/// </summary>
		Type CallingType { get; }
		/// <summary>
		/// The field or property through which that class holds the dependency.
		/// </summary>
		MemberInfo Member { get; }
	}

	public interface IComponentModelHook
	{
		bool HookGetPlugInType(Guid typeGuid, IComponentModelContext context, out Type result);
		bool HookGetTypeInformation(Guid typeGuid, IComponentModelContext context, out TypeInformation result);
		bool HookGetTypes(Type itfType, IComponentModelContext context, out IEnumerable<Guid> result);
		bool HookGetSystemTypes(IComponentModelContext context, out IEnumerable<TypeInformation> result);
		bool HookCreateInstance<T>(Guid typeGuid, IComponentModelContext context, out T result);
		bool HookTryCreateInstance<T>(Guid typeGuid, IComponentModelContext context, out T result) where T : class;
		bool HookTryGetSystemInstance<T>(IComponentModelContext context, out T result) where T : class;
	}
}
