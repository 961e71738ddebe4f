/*
 * Declares an internal interface over component-manager lookups, keyed by type GUID and version
 * constraint: listing system types, resolving and instantiating plug-in types, and querying a
 * plug-in cache.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies
{
    internal interface IComponentManagerWrapper
    {
        TypeInformation[] GetSystemTypes();
        Type InstanceFactoryGetPlugInType(Guid typeGuid, VersionConstraint versionConstraint, bool bExecutable);
        T InstanceFactoryCreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint);
        /// <summary>
        /// The class constraint on T lets an implementation return null.
        /// </summary>
        T InstanceFactoryTryCreateInstance<T>(Guid typeGuid, VersionConstraint versionConstraint) where T : class;
        TypeInformation PlugInCacheGetTypeInformation(Guid typeGuid, VersionConstraint versionConstraint);
        IEnumerable<Guid> PlugInCacheGetTypesFast(string stItfType, VersionConstraint versionConstraint);
    }
}
