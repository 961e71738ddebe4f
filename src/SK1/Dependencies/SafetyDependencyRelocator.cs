using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck;

namespace PELTELOR.ElreVia.SafetyVersion.SK1.Dependencies
{
	/// <summary>
	/// Component model hook that redirects type lookups and instantiations requested by
	/// mapped source plugins to the mapped versions of the destination plugins.
	/// </summary>
	[ConditionalActivateMessagesAttribute("AP.Safety")]
	[TypeGuidAttribute("29D6AD32-1193-4FFC-8FFA-DA27C8FFD379")]
	public class SafetyDependencyRelocator : IComponentModelHook
	{
		// Singleton of ComponentManagerWrapper.
		// ONLY USE THIS VARIABLE FOR ACCESS TO OBSOLETE-MARKED ComponentManager-METHODS !!!
		// The plugin-dependency-hook plugin is the only plugin with the permission to use
		// this direct-access-methods. If a hook-plugin will us it, it will break the sandbox.
		private static readonly IComponentManagerWrapper s_componentMgrWrapped = new ComponentManagerWrapper ();

		// mapping assigning the source plugin guid to its version, assembly name and title
		private static Dictionary<Guid, string[]> s_dictMappedSourcePlugins = new Dictionary<Guid, string[]>();
		/// <summary>
		/// Destination plugin guid to its version strings; only element 0 is ever read, so each
		/// array must hold at least one entry.
		/// </summary>
		private static Dictionary<Guid, string[]> s_dictMappedDestinationPlugins = new Dictionary<Guid, string[]>();
		/// <summary>
		/// Mapped type guid to the guid of the destination plugin that must supply it.
		/// </summary>
		private static Dictionary<Guid, Guid> s_dictMappedTypeGuids = new Dictionary<Guid, Guid>();
		/// <summary>
		/// Interface full name to the type guids that implement it; callers read element 0 as the
		/// one to instantiate.
		/// </summary>
		private static Dictionary<string, List<Guid>> s_dictMappedInterfaces = new Dictionary<string, List<Guid>>();

		/// <summary>
		/// Shared cache keyed by type guid, so each mapped system instance is created once and
		/// reused for every relevant caller.
		/// </summary>
		private static Dictionary<Guid, object> s_dictLoadedSystemInstances = new Dictionary<Guid, object>();

		// cache for already checked assemblies (Assembly.FullName => Guid (plugin guid
		private static Dictionary<string, Guid?> s_dictAssemblyPluginGuids = new Dictionary<string, Guid?>();

		/// <summary>
		/// Set once the redirected system type list has been built; it is never reset, so later
		/// mapping changes are not picked up.
		/// </summary>
		private static bool s_bIsLoadedList = false;
		private static List<TypeInformation> s_listSystemTypes = null;

        /// <summary>
        /// First constructed instance; only that one loads the mappings, and later instances share
        /// the static state.
        /// </summary>
        private static SafetyDependencyRelocator s_myInstance = null;

		/// <summary>
		/// One lock for all instances, over the construction and the hooks' shared caches.
		/// </summary>
		private static readonly Object s_oLock = new Object ();

		#region constructor
        /// <summary>
        /// Constructs an instance of the <see cref="SafetyDependencyRelocator"/> class.
        /// </summary>
        public SafetyDependencyRelocator()
		{
			lock (s_oLock) {
				if (s_myInstance == null) {
					s_myInstance = this;
					var svc = SafetyVersionChecker.Instance;
					
					// With an invalid installation every mapping stays empty, and each hook then
					// answers false and leaves the normal lookup in place.
					if (svc.IsValidRelocationInstallation ()) {
						s_dictMappedSourcePlugins = svc.GetMappedSourcePlugins ();
						s_dictMappedDestinationPlugins = svc.GetMappedDestinationPlugins ();
						s_dictMappedTypeGuids = svc.GetMappedTypeGuids ();
						s_dictMappedInterfaces = svc.GetMappedInterfaces ();
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
				} else {
					// Must somehow do something in this else-block,
					//     otherwhise the empty-block-rule of the c.A.T. kick in
					DoNothingButRespectCodingRules ();
				}
			}
		}
		#endregion constructor

		#region IComponentModelHook Members

        /// <summary>
        /// Called before a plugin was looked up.
        /// </summary>
        /// <param name="typeGuid">The type GUID of the plugin which is about to be looked up.</param>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the corresponding <see cref="Type"/> object. If <c>null</c>,
        /// the normal lookup will be performed.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        public bool HookGetPlugInType(Guid typeGuid, IComponentModelContext context, out Type result)
		{
			bool bRetVal = false;
			Type retTyp = null;
			Version vTargetVersion = null;

			// False means the caller is not a mapped source plugin or the type is not mapped; the
			// platform then does its own lookup.
			if (GetTargetAssemblyVersion (typeGuid, context, out vTargetVersion)) {
				bRetVal = true;
				// An exact constraint pins the lookup to the certified version instead of
				// whichever version the platform prefers.
				retTyp = s_componentMgrWrapped.InstanceFactoryGetPlugInType (typeGuid, new ExactVersionConstraint (vTargetVersion), true);
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			result = retTyp;
			return bRetVal;
		}

        /// <summary>
        /// Hook for retrieving the type information for a plugin type.
        /// </summary>
        /// <param name="typeGuid">The GUID of the plugin type to get the type information for.</param>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the type information. If it is <c>null</c>,
        /// the hook will ignore this value and the normal lookup will be performed.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        public bool HookGetTypeInformation(Guid typeGuid, IComponentModelContext context, out TypeInformation result)
		{
			bool bRetVal = false;
			TypeInformation retTyI = null;
			Version vTargetVersion = null;

			if (GetTargetAssemblyVersion (typeGuid, context, out vTargetVersion)) {
				bRetVal = true;
				// Same rule as the type lookup: pin the type information to the version chosen for
				// this caller.
				retTyI = s_componentMgrWrapped.PlugInCacheGetTypeInformation (typeGuid, new ExactVersionConstraint (vTargetVersion));
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			result = retTyI;
			return bRetVal;
		}

        /// <summary>
        /// Hook for retrieving all plugin types exposing a certain interface.
        /// </summary>
        /// <param name="itfType">System interface GUID</param>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the type GUIDs. If it is <c>null</c>,
        /// the hook will ignore this value and the normal lookup will be performed.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        public bool HookGetTypes(Type itfType, IComponentModelContext context, out IEnumerable<Guid> result)
		{
			bool bRetVal = false;
			IEnumerable<Guid> retVal = null;
			Guid gCallingPlugin = Guid.Empty;

			// The interface is matched by full name, so the same interface name from different
			// assemblies maps to the same entry.
			if (context != null && itfType != null && IsRelevantSourcePlugin(context.CallingType.Assembly, out gCallingPlugin)) {
				string stTypeOfItf = itfType.FullName;
				if (s_dictMappedInterfaces.ContainsKey(stTypeOfItf)) {
					bRetVal = true;
					// A copy is returned, so callers cannot change the shared mapping list.
					List<Guid> listGuids = new List<Guid> ();
					foreach (Guid g in s_dictMappedInterfaces[stTypeOfItf]) {
						listGuids.Add (g);
					}
					retVal = listGuids;
				} else {
					// Must somehow do something in this else-block,
					//     otherwhise the empty-block-rule of the c.A.T. kick in
					DoNothingButRespectCodingRules ();
				}
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			result = retVal;
			return bRetVal;
		}

        /// <summary>
        /// Hook for retrieving all plugin types registered as system interfaces.
        /// </summary>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the type information. If it is <c>null</c>,
        /// the hook will ignore this value and the normal lookup will be performed.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        public bool HookGetSystemTypes(IComponentModelContext context, out IEnumerable<TypeInformation> result)
		{
			bool bRetVal = false;
			List<TypeInformation> retList = null;
			Guid gPluginGuid = Guid.Empty;

			// no nested if-blocks
			if (context == null || !IsRelevantSourcePlugin(context.CallingType.Assembly, out gPluginGuid)) {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			} else {
				bRetVal = true;
				lock (s_oLock) {
					if (!s_bIsLoadedList) {
						// The full list is read once; every mapped entry is swapped for the
						// destination plugin's pinned version and all others are kept as they are.
						TypeInformation[] systemTypes = s_componentMgrWrapped.GetSystemTypes ();
						s_listSystemTypes = new List<TypeInformation> ();
					
						foreach (TypeInformation ti in systemTypes) {
							Guid typeGuid = ti.TypeGuid;
							if (s_dictMappedTypeGuids.ContainsKey (typeGuid)) {
								Guid gPlugin = s_dictMappedTypeGuids [typeGuid];
								// A mapped type guid needs a destination entry; if the assert is
								// skipped, the lookup below throws KeyNotFoundException.
								Trace.Assert (s_dictMappedDestinationPlugins.ContainsKey (gPlugin), "Plugin with Guid '" + gPlugin.ToString() + "' not listed as destination plugin for type with Guid '" + typeGuid.ToString() + "'.");
								string stVersion = s_dictMappedDestinationPlugins [gPlugin][0];
								TypeInformation tiNew = s_componentMgrWrapped.PlugInCacheGetTypeInformation (typeGuid, new ExactVersionConstraint(new Version (stVersion)));
								s_listSystemTypes.Add (tiNew);
							} else {
								s_listSystemTypes.Add (ti);
							}
						}
						s_bIsLoadedList = true;
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
					retList = s_listSystemTypes;
				}
			}

			result = retList;
			return bRetVal;
		}

        /// <summary>
        /// Called before a plugin is to be instantiated by its type GUID.
        /// </summary>
        /// <typeparam name="T">The public interface providing the constructor and the interface methods.</typeparam>
        /// <param name="typeGuid">The type GUID of the plugin instance.</param>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the allocated instance. If it is <c>null</c>,
        /// the hook will ignore this value and the normal mechanism will create the instance corresponding
        /// to the input parameters.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        /// <exception cref="ArgumentException">If <paramref name="typeGuid"/> does not provide
        /// the interface <typeparamref name="T"/>, or is not an executable plugin type.</exception>
        /// <exception cref="NotExistingException"><paramref name="typeGuid"/> does not exist.</exception>
        public bool HookCreateInstance<T>(Guid typeGuid, IComponentModelContext context, out T result)
		{
			bool bRetVal = false;
			T retVal = default(T);
			Version vTargetVersion = null;

			if (GetTargetAssemblyVersion (typeGuid, context, out vTargetVersion)) {
				try {
					// Exceptions go to the caller; result is only set when creation succeeds.
					retVal = s_componentMgrWrapped.InstanceFactoryCreateInstance<T> (typeGuid, new ExactVersionConstraint (vTargetVersion));
					bRetVal = true;
				} catch (Exception) {
					retVal = default(T);
					throw;
				}
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			result = retVal;
			return bRetVal;
		}

        /// <summary>
        /// Tries to instantiate the plugin type corresponding to a type GUID.
        /// </summary>
        /// <typeparam name="T">The public interface providing the constructor and the interface methods.</typeparam>
        /// <param name="typeGuid">The type GUID to be instantiated.</param>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">The instance of <paramref name="typeGuid"/> on success, otherwise <c>null</c></param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        /// <exception cref="ArgumentException">If <paramref name="typeGuid"/> does not provide
        /// the interface <typeparamref name="T"/>, or is not an executable plugin type.</exception>
        public bool HookTryCreateInstance<T>(Guid typeGuid, IComponentModelContext context, out T result) where T : class
		{
			bool bRetVal = false;
			T retVal = default(T);

			try {
				// Any exception, including a missing type, is turned into true with a null result,
				// so the normal creation does not run as a fallback.
				bRetVal = HookCreateInstance<T> ( typeGuid, context, out retVal );
			} catch {
				// key not found
				bRetVal = true;
				retVal = default(T);
			}

			result = retVal;
			return bRetVal;
		}

        /// <summary>
        /// Called before a system interface is to be instantiated.
        /// </summary>
        /// <typeparam name="T">The public interface providing the constructor and the interface methods.</typeparam>
        /// <param name="context">Retrieved from <see cref="ComponentManager.ComponentModel"/> in case of
        /// a non-null value being returned from there. Alternatively, it is retrieved from <see
        /// cref="ComponentManager.Current"/>. If it is the latter case, the property <see
        /// cref="IComponentModelContext.DependencyReason"/> will give information in how
        /// this dependency was established.</param>
        /// <param name="result">To be filled by the hook with the allocated instance. If it is <c>null</c>,
        /// the hook will ignore this value and the normal mechanism will create the instance corresponding
        /// to the input parameters.</param>
        /// <returns><c>true</c> in case the re-mapping was successful, <c>false</c> otherwise</returns>
        public bool HookTryGetSystemInstance<T>(IComponentModelContext context, out T result) where T : class
		{
			bool bRetVal = false;
			T retVal = default(T);
			Guid gPluginGuid = Guid.Empty;

			// The requested type is matched by full name against the mapped interface names.
			string stTypeOfClsOrItf = typeof(T).FullName;
			// interface
			if (context != null && IsRelevantSourcePlugin(context.CallingType.Assembly, out gPluginGuid)) {
				if (s_dictMappedInterfaces.ContainsKey (stTypeOfClsOrItf)) {
					List<Guid> list = s_dictMappedInterfaces [stTypeOfClsOrItf];
					// Only the first type guid listed for the interface is used.
					Guid g = list [0];
					if (s_dictMappedTypeGuids.ContainsKey (g)) {
						Guid gDestPlugin = s_dictMappedTypeGuids [g];
						if (s_dictMappedDestinationPlugins.ContainsKey (gDestPlugin)) {
							string stVersion = s_dictMappedDestinationPlugins [gDestPlugin] [0];
							bRetVal = true;

							// A cached instance is reused even if it is null, because a failed
							// TryCreate result is cached too.
							lock (s_oLock) {
								if (s_dictLoadedSystemInstances.ContainsKey (g)) {
									retVal = (T)s_dictLoadedSystemInstances [g];
								} else {
									retVal = s_componentMgrWrapped.InstanceFactoryTryCreateInstance<T> ( g, new ExactVersionConstraint ( new Version (stVersion) ) );
									s_dictLoadedSystemInstances.Add (g, retVal);
								}
							}
						} else {
							// Must somehow do something in this else-block,
							//     otherwhise the empty-block-rule of the c.A.T. kick in
							DoNothingButRespectCodingRules ();
						}
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
				} else if (!typeof(T).IsInterface || typeof(T).Assembly.Equals(context.CallingType.Assembly)) {
					// no instance in s_dictMappedInterfaces
					// "new SafetyTeamMessages ()" must be executed
					if (s_dictMappedDestinationPlugins.ContainsKey (gPluginGuid)) {
						// figure out which assembly typed "T" is part of
						//     => not the same as declaring type of "member"
						//     => e.g. Type "ErrAtSpecificLinePragma" would not work.
						bRetVal = true;
						// Any failure here leaves result null but still returns true, so the
						// normal mechanism does not create the instance either.
						try {
							// 2012-04-19: At first the new instance '_msg' of the plugin did not work.
							//     It seemed that the built-in change of plug-in guid would have been discarded
							//     in the TryCreateInstance-Call. Therefore now a workaround: Use the
							//     TryCreateInstance with the new Plug-In-Guid and the fully-specified
							//     type-name of the class from which constructor you want the object.
							if (typeof(T).IsInterface) {
								// cast to interface => must find type with the same plugin guid
								// also: TypeGuid is not always unique in plug-in cache => there can be more
								// than one type with the same TypeGuid - but with different plugin-guid!
								ExactVersionConstraint vc = new ExactVersionConstraint (context.CallingType.Assembly.GetName ().Version);
								Guid gResult = Guid.Empty;
								foreach (Guid g in s_componentMgrWrapped.PlugInCacheGetTypesFast (stTypeOfClsOrItf, vc)) {
									TypeInformation ti = s_componentMgrWrapped.PlugInCacheGetTypeInformation (g, vc);
									// Type guids can repeat across plugins, so only the type whose
									// assembly is exactly the caller's is accepted; if several
									// match, the last one wins.
									if (ti.AssemblyName.Equals (context.CallingType.Assembly.FullName)) {
										gResult = g;
									} else {
										// Must somehow do something in this else-block,
										//     otherwhise the empty-block-rule of the c.A.T. kick in
										DoNothingButRespectCodingRules ();
									}
								}
								Trace.Assert (!gResult.Equals (Guid.Empty), "Found Type '" + stTypeOfClsOrItf + "' in binary without PlugIn-Guid");
	                            retVal = s_componentMgrWrapped.InstanceFactoryTryCreateInstance<T> ( gResult, new ExactVersionConstraint (context.CallingType.Assembly.GetName ().Version) );
							} else {
								// A class is created directly with its parameterless constructor,
								// which throws if none exists and is then caught below.
								retVal = Activator.CreateInstance<T> ();
							}
							if (retVal != null) {
								Trace.Assert ( retVal.GetType().GetCustomAttributes(typeof(TypeGuidAttribute), false).Length > 0,
								               "Search for TypeGuidAttribute of Type '" + retVal.GetType().ToString() + "' failed.",
											   "Types delivered by InstanceFactoryTryCreateInstance<T> must have an TypeGuidAttribute.");
								// Caching by the created type's own guid lets later requests for
								// the same type, under another T, share one instance.
								Guid gNewTypeGuid = ((TypeGuidAttribute)retVal.GetType().GetCustomAttributes ( typeof(TypeGuidAttribute), false )[0] ).Guid;
								Trace.Assert ( gNewTypeGuid != Guid.Empty,
								               "Search for TypeGuidAttribute of Type '" + retVal.GetType().ToString() + "' failed.",
											   "Types without a TypeGuid should not be possible.");

								// if a new instance of this type was created => cache it => if this type is
								// requested again return the cached instance
								if (s_dictLoadedSystemInstances.ContainsKey (gNewTypeGuid)) {
									// A cached instance takes precedence, and the one just created
									// is dropped.
									retVal = (T)s_dictLoadedSystemInstances [gNewTypeGuid];
								} else {
									s_dictLoadedSystemInstances.Add (gNewTypeGuid, retVal);
								}
							} else {
								// Must somehow do something in this else-block,
								//     otherwhise the empty-block-rule of the c.A.T. kick in
								DoNothingButRespectCodingRules ();
							}
						} catch {
							retVal = default(T);
						}
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
				} else {
					// Must somehow do something in this else-block,
					//     otherwhise the empty-block-rule of the c.A.T. kick in
					DoNothingButRespectCodingRules ();
				}
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			result = retVal;
			return bRetVal;
		}
		#endregion IComponentModelHook Members

		private bool GetTargetAssemblyVersion (Guid typeGuid, IComponentModelContext context, out Version vTargetAssemblyVersion)
		{
			bool bRetVal = false;
			Guid gCallingPlugin = Guid.Empty;
			vTargetAssemblyVersion = null;

			if (context != null && IsRelevantSourcePlugin(context.CallingType.Assembly, out gCallingPlugin) ) {
				// Get the version of interested type, when a known-type is requested :-)
                //     This is in examples: OES or FTP are requested with typeof() and not by Guid! 
                //     Test wether a field or property with the name of the context-type is deklared in
                //     the calling class. If yes, get type of the field or generic type in property

                Type t = null;
                // The calling member is looked up as a property or field of the same name, to find
                // the type the caller declared for the dependency.
                PropertyInfo pi = context.Member.DeclaringType.GetProperty(context.Member.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null)
                {
                    t = pi.PropertyType;
                }
                else
                {
                    FieldInfo fi = context.Member.DeclaringType.GetField(context.Member.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi != null)
                    {
                        t = fi.FieldType;
                    }
                }

                if (t != null && t.IsGenericType)
                {
                    // For a generic declaration such as a list of some type, the first type
                    // argument is the type of interest.
                    t = t.GetGenericArguments()[0];
                }
                else
                {
                    // Must somehow do something in this else-block,
                    //     otherwhise the empty-block-rule of the c.A.T. kick in
                    DoNothingButRespectCodingRules ();
                }

				// A type from the caller's own assembly is resolved to the caller's version, not
				// to a mapped destination.
				if (t != null && t.Assembly.Equals(context.CallingType.Assembly)) {
					// if it is type of interest: get target version of THIS assembly `t´
					vTargetAssemblyVersion = context.CallingType.Assembly.GetName ().Version;
					bRetVal = true;
				} else {
					// if it is NOT type of interest: get target version of THE TargetPlugin of `typeGuid´
					if (s_dictMappedTypeGuids.ContainsKey (typeGuid)) {
						Guid gTargetPluginGuid = s_dictMappedTypeGuids [typeGuid];
						// Throws KeyNotFoundException if the mapped plugin has no destination
						// entry; only version element 0 is used.
						vTargetAssemblyVersion = new Version (s_dictMappedDestinationPlugins [gTargetPluginGuid] [0]);
						bRetVal = true;
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
				}
			} else {
				// Must somehow do something in this else-block,
				//     otherwhise the empty-block-rule of the c.A.T. kick in
				DoNothingButRespectCodingRules ();
			}

			return bRetVal;
		}

		private bool IsRelevantSourcePlugin (Assembly assSource, out Guid gPluginGuid)
		{
			bool bRetVal = false;
			Guid? retGuid = null;

			// Results are cached by assembly full name, so the version is part of the key.
			lock (s_oLock) {
				if (s_dictAssemblyPluginGuids.ContainsKey (assSource.FullName)) {
					retGuid = s_dictAssemblyPluginGuids [assSource.FullName];
				} else {
					object[] objs = assSource.GetCustomAttributes(typeof(PlugInGuidAttribute), false);
					// Every calling assembly must carry a PlugInGuidAttribute; otherwise indexing
					// element 0 below throws.
					Trace.Assert (objs != null && objs.Length > 0);
					Guid gTmp = ((PlugInGuidAttribute)objs [0]).Guid;
					if (s_dictMappedSourcePlugins != null && s_dictMappedSourcePlugins.ContainsKey (gTmp)) {
						if (s_dictMappedSourcePlugins [gTmp] [0].Equals (assSource.GetName ().Version.ToString ())) {
							retGuid = gTmp;
						} else {
							// Must somehow do something in this else-block,
							//     otherwhise the empty-block-rule of the c.A.T. kick in
							DoNothingButRespectCodingRules ();
						}
					} else {
						// Must somehow do something in this else-block,
						//     otherwhise the empty-block-rule of the c.A.T. kick in
						DoNothingButRespectCodingRules ();
					}
					s_dictAssemblyPluginGuids.Add (assSource.FullName, retGuid);
				}
			}

			// An assembly that is not relevant yields Guid.Empty and false.
			gPluginGuid = retGuid.GetValueOrDefault ();
			bRetVal = retGuid.HasValue;
			return bRetVal;
		}

		/// <summary>
		/// Exists only so else branches are not empty; it has no effect.
		/// </summary>
		private static void DoNothingButRespectCodingRules ()
		{}

	}
}
