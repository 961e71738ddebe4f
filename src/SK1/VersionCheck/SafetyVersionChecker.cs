/*
 * Checks at startup that the installed plug-ins match two signed XML manifests kept in a folder
 * next to the profiles folder, one for the base product and one for the safety component, and
 * hands out version strings only while every check has passed. The first construction, normally
 * through Instance under a shared lock, builds the manifest paths from the component manager and
 * runs four checks in a fixed order: the base manifest, the safety manifest with its plug-in scan,
 * the dependency relocations, and then the cross-approval between the two manifests, which reads
 * lists that the first two fill. The command-customization check is deferred to FinishChecks,
 * which both version-string getters call. All results live in static fields, with one pass flag
 * and one accumulated message string per check, and IsValidRelocationInstallation and
 * IsValidSafetyInstallation combine the flags.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using PELTELOR.ElreVia.SafetyUtilities.SK1.Checksums;

namespace PELTELOR.ElreVia.SafetyVersion.SK1.VersionCheck
{
    /// <summary>
    /// Singleton whose state is entirely static; the instance only serves as the handle that
    /// Instance returns. Each check writes its own pair of static fields, a bool that starts false
    /// and a message string that starts as the unchecked-access text. A check that never ran
    /// therefore reads as failed, and a check's flag becomes true only when its message string is
    /// empty after the run.
    /// </summary>
    [ConditionalActivateMessages("AP.Safety")]
    internal class SafetyVersionChecker
    {
        #region constants

        /// <summary>
        /// Plug-in key flag that marks a safety component. It is compared as a whole token within
        /// ';'-separated flag lists, except in the XPath filter of CheckCommands, where contains()
        /// also matches it as a substring.
        /// </summary>
        private const string SAFETY_FLAG = "_SafetySIL3";
        /// <summary>
        /// Seed for every CRC calculation in this class, covering both the three manifest
        /// signatures and the product-info checksum; changing it changes every signature value the
        /// manifests must contain.
        /// </summary>
        private const uint UI_SAFETYMANIFESTCRC32_STARTVALUE = 2966444798u;
        /// <summary>
        /// Initial text of every message field, so messages read before the constructor's checks
        /// have run are non-empty and report failure.
        /// </summary>
        private const string UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER = "unchecked access to SafetyVersionChecker";
        /// <summary>
        /// Name of the embedded XSD resource in the executing assembly; the same schema validates
        /// both manifests.
        /// </summary>
        private const string RESOURCE_PATH_MANIFEST_XSD = "PELTELOR.ElreVia.SafetyVersion.SK1.ELREVIA Safety.xsd";
        /// <summary>
        /// Inclusive upper bound for the length of override names accepted by the version-string
        /// getters; the lower bound is 1.
        /// </summary>
        private const uint MAX_LENGTH_TITLE = 1024u;

        #endregion

        #region private members

        /// <summary>
        /// Guards creation of the singleton. C# lock is re-entrant on the same thread, so the
        /// Instance getter can hold it while the constructor it calls takes it again.
        /// </summary>
        private static readonly object s_oLock = new object();

        /// <summary>
        /// Runs all startup checks once per process. Only the construction that finds s_myInstance
        /// null registers itself and goes on; any later construction, including a direct one,
        /// leaves every static result untouched. The four checks must stay in this order:
        /// CheckManifestsConnection reads approval lists and loaded names that CheckElreviaManifest
        /// and CheckPlugIns fill, and CheckPlugIns recomputes the product-info checksum once the
        /// safety name and version are loaded.
        /// </summary>
        [SuppressMessage("Automation Platform", "AP0022:ObsoleteComponentManagerParts", Justification = "The only plugin with the permission to have these direct-access-methods")]
        internal SafetyVersionChecker()
        {
            lock (s_oLock)
            {
                if (null == s_myInstance)
                {
                    s_myInstance = this;

                    s_componentMgr = ComponentManager.Singleton;
                    s_activeProfile = s_componentMgr.ActiveProfile;
                    // Removes one trailing backslash from the profiles folder and appends
                    // _Manifests, which gives a sibling folder. For example, C:\P\Profiles\
                    // becomes C:\P\Profiles\****, then C:\P\Profiles****, then C:\P\Profiles, and
                    // finally C:\P\Profiles_Manifests. A path with no trailing backslash only
                    // loses the marker.
                    s_stManifestFolder = (s_componentMgr.ProfilesFolder + "****").Replace(@"\****", "****").Replace("****", string.Empty) + "_Manifests";
                    s_stProfileName = s_componentMgr.ActiveProfileName;
                    // Both manifest names come from the active profile name; for example, profile
                    // Std gives Std.safety.manifest and Std.manifest in the manifest folder.
                    s_stManifestFile = s_stProfileName + ".safety.manifest";
                    s_stManifestPath = s_stManifestFolder + @"\" + s_stManifestFile;
                    s_stBaseManifestFile = s_stProfileName + ".manifest";
                    s_stBaseManifestPath = s_stManifestFolder + @"\" + s_stBaseManifestFile;

                    // Base manifest first: it sets the base product title and the approved safety
                    // versions that the connection check later compares against.
                    CheckElreviaManifest();
                    // Also sets the safety product name, the version and the approved-products
                    // list, and replaces the product-info checksum with one computed from the
                    // loaded values.
                    CheckPlugIns();
                    CheckDependencyRelocations();
                    // Runs last because it only reads the lists and names filled by the calls
                    // above.
                    CheckManifestsConnection();
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
        }

        /// <summary>
        /// Registers the singleton without running any check. Every flag stays false and every
        /// message keeps the unchecked-access text, so IsValidSafetyInstallation reports false and
        /// the version getters throw.
        /// </summary>
        private SafetyVersionChecker(bool bDoNotRunChecks)
        {
            lock (s_oLock)
            {
                if (null == s_myInstance)
                {
                    s_myInstance = this;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
        }

        /// <summary>
        /// Has no body. Else branches that need no action call it, so its calls do not affect any
        /// result.
        /// </summary>
        private static void DoNothingButRespectCodingRules()
        {
        }

        /// <summary>
        /// Collects schema errors instead of letting XmlDocument.Validate throw, because Validate
        /// reports errors through a handler when one is passed. Each error becomes one line of the
        /// shared s_stXmlValidationMessages, which callers clear before and after validating.
        /// </summary>
        private void SafetyVersionXmlValidationEventHandler(object sender, ValidationEventArgs vea)
        {
            s_stXmlValidationMessages += "- XML-Validation-Error: " + vea.Message + Environment.NewLine;
        }

        /// <summary>
        /// Checksum of the three values the version strings are built from, joined as
        /// name|Vversion|title; for example, Prod, 1.2.3 and Base give Prod|V1.2.3|Base. It is
        /// stored after a valid safety signature and recomputed by the getters, so any later change
        /// to those static strings shows up as a mismatch. Encoding.ASCII turns non-ASCII
        /// characters into '?'.
        /// </summary>
        private uint CalculateProductInfoCRC32(string stSafProdName, string stSafProdVersion, string stBasProdTitle)
        {
            string stFullString = stSafProdName + "|V" + stSafProdVersion + "|" + stBasProdTitle;

            SafetyCrcCalculator crcCalc = new SafetyCrcCalculator();
            byte[] bArray = Encoding.ASCII.GetBytes(stFullString);
            return crcCalc.CalculateEther32Crc(UI_SAFETYMANIFESTCRC32_STARTVALUE, bArray);
        }

        /// <summary>
        /// Checks each PluginRequirement node against the active profile and the plug-in cache.
        /// Through its out parameters it returns the canonical text of all requirements for the
        /// caller's signature, the safety-flagged requirements keyed by Guid with their titles, and
        /// the accumulated error lines. Problems are returned as text, but malformed input throws:
        /// a missing guid attribute, a non-Guid value, or the same Guid flagged twice. Callers
        /// report such exceptions as unexpected errors.
        /// </summary>
        private void CheckManifestSectionPluginRequirements(XmlNodeList xmlNodes,
                                                            out string stPluginRequirementDataForCrcCheck,
                                                            out Dictionary<Guid, string> dictExpectedSafetyPlugins,
                                                            out string stConfigurationVerificationMessages)
        {
            string stPluginRequirementData = string.Empty;
            string stVerificationMessages = string.Empty;
            Dictionary<Guid, string> dictExpectedPlugins = new Dictionary<Guid, string>();

            foreach (XmlNode node in xmlNodes)
            {
                bool bIsMandatory = false;
                string stTitle = string.Empty;
                string stVersion = string.Empty;
                string stRelevance = string.Empty;
                string stFlags = string.Empty;
                // The guid attribute is required; a missing attribute causes a null reference and
                // malformed text a FormatException, and both propagate out of this method.
                string stGuid = node.Attributes.GetNamedItem("guid").InnerText.Trim();

                // Unknown child elements are ignored. A missing child keeps its empty default,
                // which still enters the signature text as an empty field.
                foreach (XmlNode subNode in node.ChildNodes)
                {
                    switch (subNode.Name)
                    {
                        case "Title":
                            {
                                stTitle = subNode.InnerText.Trim();
                                break;
                            }
                        case "Version":
                            {
                                stVersion = subNode.InnerText.Trim();
                                break;
                            }
                        case "Relevance":
                            {
                                stRelevance = subNode.InnerText.Trim();
                                // Case-sensitive: only the exact text mandatory turns a missing
                                // plug-in into an error.
                                bIsMandatory = stRelevance.Equals("mandatory");
                                break;
                            }
                        case "Flags":
                            {
                                stFlags = subNode.InnerText.Trim();
                                break;
                            }
                    }
                }

                // Wrapping both sides in ';' matches whole tokens only. Flags A;_SafetySIL3 become
                // ;A;_SafetySIL3; and match, while a longer flag that merely begins with the
                // safety flag text does not.
                if ((";" + stFlags + ";").Contains(";" + SAFETY_FLAG + ";"))
                {
                    // Dictionary.Add throws when two safety-flagged requirements share a Guid.
                    dictExpectedPlugins.Add(new Guid(stGuid), stTitle);
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }

                bool bCheckSubsequentPlugin = false;

                // A plug-in without a version constraint in the active profile is not part of the
                // profile. In that case only a mandatory requirement produces an error; an
                // optional one passes silently but still counts toward the signature.
                VersionConstraint versConstr = s_activeProfile.GetVersionConstraint(new Guid(stGuid));

                if (null != versConstr)
                {
                    Version resolvedVersion = versConstr.FindVersionFast(s_componentMgr.PlugInCache.GetPlugInVersionsFast(new Guid(stGuid)));

                    Trace.Assert(null != resolvedVersion, "SafetyVersionID: Plugin with Guid '" + stGuid + "' and Version '" + stVersion + "' not found.");

                    // Versions are compared as strings. Manifest 1.2 and resolved 1.2.0 count as
                    // different, because Version.ToString prints only the components that were
                    // given.
                    if (!(stVersion.Equals(resolvedVersion.ToString())))
                    {
                        stVerificationMessages += "- Plugin '" + stTitle + "' with Guid '" + stGuid + "' needs to be loaded in version '" + stVersion + "'. Found '" + resolvedVersion + "' instead." + Environment.NewLine;
                    }
                    else
                    {
                        // Only a plug-in loaded in exactly the required version goes on to the
                        // title and flag checks below.
                        bCheckSubsequentPlugin = true;
                    }
                }
                else
                {
                    if (bIsMandatory)
                    {
                        stVerificationMessages += "- Plugin '" + stTitle + "' with Guid '" + stGuid + "' is mandatory (Version='" + stVersion + "')." + Environment.NewLine;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }
                }

                if (bCheckSubsequentPlugin)
                {
                    // Looked up with the manifest version, which equals the resolved version on
                    // this path.
                    PlugInInformation plugInInfo = s_componentMgr.PlugInCache.GetPlugInInformation(new PlugInName(new Guid(stGuid), new Version(stVersion)));

                    string[] asExpectedFlags = stFlags.Split(';');
                    // Counts the required flags: empty text means none, otherwise the number of
                    // ';'-separated parts. A;B gives 2, and a trailing ';' adds an empty part that
                    // no installed flag matches.
                    int iExpectedPlugInKeyFlags = stFlags.Equals(string.Empty) ? 0 : asExpectedFlags.Length;

                    System.Diagnostics.Trace.Assert(null != plugInInfo, "SafetyVersionID: PlugInInformation unexpectedly null for PlugIn '" + stGuid + ", " + stVersion + "'");

                    // The title must match exactly, including case.
                    if (plugInInfo.Title != stTitle)
                    {
                        stVerificationMessages += "- Plugin '" + stTitle + "' with Guid '" + stGuid + "' expected but it is installed with deviant title: '" + plugInInfo.Title + "'." + Environment.NewLine;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    int iPlugInKeyFlags = plugInInfo.PlugInKeyFlags.Length;

                    // Every required flag must appear among the installed plug-in's key flags.
                    // With required A;B and installed flag A only, iCounter ends at 1 and
                    // stMissingFlags at ;B, and the message names B after Substring(1) drops the
                    // leading ';'.
                    if (iExpectedPlugInKeyFlags > 0)
                    {
                        int iCounter = 0;
                        string stMissingFlags = string.Empty;

                        foreach (string stExpFlag in asExpectedFlags)
                        {
                            bool bIsFound = false;

                            for (int i = 0; i < iPlugInKeyFlags; i++)
                            {
                                if (plugInInfo.PlugInKeyFlags[i].Equals(stExpFlag))
                                {
                                    bIsFound = true;
                                    break;
                                }
                                else
                                {
                                    DoNothingButRespectCodingRules();
                                }
                            }

                            if (bIsFound)
                            {
                                iCounter++;
                            }
                            else
                            {
                                stMissingFlags += ";" + stExpFlag;
                            }
                        }

                        if (iCounter != iExpectedPlugInKeyFlags)
                        {
                            stVerificationMessages += "- Plugin '" + stTitle + "' with Guid '" + stGuid + "' requires Flags '" + stFlags + "' - missing Flags: '" + stMissingFlags.Substring(1) + "'." + Environment.NewLine;
                        }
                        else
                        {
                            DoNothingButRespectCodingRules();
                        }
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }

                // Appends one canonical line per requirement, guid|title|version|relevance|flags
                // followed by a period and a newline, built from the trimmed values. Node order
                // and every field, including those of non-safety and unchecked requirements,
                // therefore affect the signature.
                stPluginRequirementData += stGuid + "|";
                stPluginRequirementData += stTitle + "|";
                stPluginRequirementData += stVersion + "|";
                stPluginRequirementData += stRelevance + "|";
                stPluginRequirementData += stFlags + "." + Environment.NewLine;
            }

            stPluginRequirementDataForCrcCheck = stPluginRequirementData;
            dictExpectedSafetyPlugins = dictExpectedPlugins;
            stConfigurationVerificationMessages = stVerificationMessages;
        }

        /// <summary>
        /// Checks the base product manifest: that it exists, schema validity, the root element
        /// type, the approved safety versions, the plug-in requirements, and the signature over all
        /// of these. It fills s_stLoadedBaseProductTitle and s_listReleasedForSafetyVersions for
        /// the later cross-check. It sets s_bIsElreviaConfigurationValid only when no message was
        /// produced; an early return leaves the flag at its previous value, which is false on the
        /// single run from the constructor.
        /// </summary>
        [
            SuppressMessage("Automation Platform", "AP0035:AuthFileStreamEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!"),
            SuppressMessage("Automation Platform", "AP0034:AuthFileEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!")
        ]
        private void CheckElreviaManifest()
        {
            XmlDocument xmlconfig = new XmlDocument();
            // With no resolver, the document fetches no external DTDs or entities while loading.
            xmlconfig.XmlResolver = null;
            Dictionary<Guid, string> dictExpectedSafetyPlugins = new Dictionary<Guid, string>();

            // Also resets the safety flag; CheckPlugIns, which runs next, resets it and sets it
            // again itself.
            s_bIsSafetyConfigurationValid = false;
            s_stElreviaConfigurationVerificationMessages = string.Empty;
            // A fresh list, so only versions read in this run count as approved.
            s_listReleasedForSafetyVersions = new List<string>();

            // A missing file adds a message; the method then ends without setting the flag because
            // the message string is non-empty.
            if (!File.Exists(s_stBaseManifestPath))
            {
                s_stElreviaConfigurationVerificationMessages += "- ELREVIA-manifest '" + s_stBaseManifestFile + "' not found in '" + s_stManifestFolder + "'." + Environment.NewLine;
            }
            else
            {
                try
                {
                    xmlconfig.Load(s_stBaseManifestPath);

                    Assembly myAssembly = Assembly.GetExecutingAssembly();
                    Trace.Assert(null != myAssembly, "SafetyVersionID: Couldn't get ExecutingAssembly");

                    Stream myStream = myAssembly.GetManifestResourceStream(RESOURCE_PATH_MANIFEST_XSD);
                    Trace.Assert(null != myStream, "SafetyVersionID: Couldn't read resource '" + RESOURCE_PATH_MANIFEST_XSD + "'");

                    XmlReader reader = XmlReader.Create(myStream);
                    Trace.Assert(null != reader, "SafetyVersionID: Couldn't open XSD-Resource");

                    // The XSD is read fully into the schema set here, so the reader and the
                    // resource stream can be closed before validation.
                    xmlconfig.Schemas.Add(null, reader);
                    reader.Close();
                    myStream.Close();

                    s_stXmlValidationMessages = string.Empty;

                    // Because a handler is passed, schema errors collect in
                    // s_stXmlValidationMessages instead of being thrown.
                    xmlconfig.Validate(SafetyVersionXmlValidationEventHandler);

                    // Any result other than Valid, including NotKnown, stops here. CheckPlugIns
                    // stops only on Invalid.
                    if (xmlconfig.SchemaInfo.Validity != XmlSchemaValidity.Valid)
                    {
                        s_stElreviaConfigurationVerificationMessages += "- ELREVIA-manifest has invalid XML." + Environment.NewLine + s_stXmlValidationMessages + Environment.NewLine;
                        return;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    s_stXmlValidationMessages = string.Empty;
                }
                catch (Exception ex)
                {
                    // Load, resource or schema failures end the check with the exception text, and
                    // the flag stays false.
                    s_stElreviaConfigurationVerificationMessages += "- ELREVIA-manifest not accessible or invalid XML:  " + ex.Message + Environment.NewLine;
                    return;
                }

                try
                {
                    string stXPath = "//Configuration";
                    // The first child of the Configuration element names the manifest type. A
                    // wrong type is reported but reading continues, so later problems are reported
                    // too. A missing Configuration node throws and lands in the catch below.
                    string stRootNode = xmlconfig.SelectSingleNode(stXPath).FirstChild.Name;

                    if (!stRootNode.Equals("ELREVIA"))
                    {
                        s_stElreviaConfigurationVerificationMessages += "- ELREVIA-manifest has an unexpected type: '" + stRootNode + "'." + Environment.NewLine;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    stXPath = "//Configuration/ELREVIA/General/ProductTitle";
                    // Kept in static state; the product-info checksum, the cross-approval check
                    // and the full version string all use it.
                    s_stLoadedBaseProductTitle = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();

                    stXPath = "//Configuration/ELREVIA/Protection/Signature";
                    string stSignature = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();

                    // Start of the signed text, where each line ends with a period and a newline.
                    // Title Base gives Base. first, then one line per approved safety version,
                    // then the requirement lines.
                    string stGeneralSection = s_stLoadedBaseProductTitle + "." + Environment.NewLine;

                    XmlNode releasedForSafetyVersions = xmlconfig.SelectSingleNode("//Configuration/ELREVIA/General/ApprovedForSafetyVersions");

                    // The approved-versions node is optional here. Without it this side approves
                    // nothing, and the signature covers only the title and the requirements.
                    if (releasedForSafetyVersions != null && releasedForSafetyVersions.HasChildNodes)
                    {
                        foreach (XmlNode releasedNode in releasedForSafetyVersions.ChildNodes)
                        {
                            stGeneralSection += releasedNode.InnerText.Trim() + "." + Environment.NewLine;

                            // A duplicate is reported but still goes into the signed text; the
                            // list keeps one copy.
                            if (s_listReleasedForSafetyVersions.Contains(releasedNode.InnerText.Trim()))
                            {
                                s_stElreviaConfigurationVerificationMessages += "- Double definition of SafetyVersion '" + releasedNode.InnerText.Trim() + "' in ELREVIA-manifest." + Environment.NewLine;
                            }
                            else
                            {
                                s_listReleasedForSafetyVersions.Add(releasedNode.InnerText.Trim());
                            }
                        }
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    string stPluginRequirementDataForCrcCheck = string.Empty;
                    string stConfigurationVerificationMessages = string.Empty;
                    // Requirement errors are appended to this manifest's messages, and requirement
                    // lines to its signed text.
                    this.CheckManifestSectionPluginRequirements(xmlconfig.SelectNodes("//Configuration/ELREVIA/Requirements/PluginRequirement"),
                                                                out stPluginRequirementDataForCrcCheck,
                                                                out dictExpectedSafetyPlugins,
                                                                out stConfigurationVerificationMessages);

                    stGeneralSection += stPluginRequirementDataForCrcCheck;
                    s_stElreviaConfigurationVerificationMessages += stConfigurationVerificationMessages;

                    // The signed text is encoded as ASCII, and the CRC of those bytes, seeded with
                    // the class constant, must equal the decimal Signature value. Convert.ToUInt32
                    // throws on a non-numeric or out-of-range signature, and the catch below
                    // reports it.
                    byte[] bArray = Encoding.ASCII.GetBytes(stGeneralSection);

                    SafetyCrcCalculator crcCalc = new SafetyCrcCalculator();
                    s_uiCalculatedManifestElreviaCRC32 = crcCalc.CalculateEther32Crc(UI_SAFETYMANIFESTCRC32_STARTVALUE, bArray);

                    if (s_uiCalculatedManifestElreviaCRC32 != Convert.ToUInt32(stSignature))
                    {
                        s_stElreviaConfigurationVerificationMessages += "- Error #" + s_uiCalculatedManifestElreviaCRC32.ToString("0") + ": Invalid Signature for ELREVIA-Manifest." + Environment.NewLine;
                    }
                    else
                    {
                        // At this point the safety name and version still hold their initial
                        // values, because CheckPlugIns loads them later. CheckPlugIns replaces
                        // this value once its own signature matches.
                        s_uiLoadedProductInfosCRC32 = this.CalculateProductInfoCRC32(s_stLoadedSafetyProductName, s_stLoadedSafetyProductVersion, s_stLoadedBaseProductTitle);
                    }
                }
                catch (Exception ex)
                {
                    s_stElreviaConfigurationVerificationMessages += "- Unexpected error during check of ELREVIA-Configuration:  " + ex.Message;
                    return;
                }

                // Valid only when no step above added a line, including requirement errors and
                // duplicate approvals.
                if (s_stElreviaConfigurationVerificationMessages.Equals(string.Empty))
                {
                    s_bIsElreviaConfigurationValid = true;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
        }

        /// <summary>
        /// Checks the safety manifest the same way as the base manifest, then scans every plug-in
        /// the cache knows. Any plug-in the profile loads whose resolved version carries the safety
        /// flag must appear in this manifest's requirements with that flag. The method fills the
        /// safety product name, the version and s_listReleasedForProducts. After a matching
        /// signature it stores the product-info checksum that the version getters later recompute.
        /// </summary>
        [
            SuppressMessage("Automation Platform", "AP0035:AuthFileStreamEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!"),
            SuppressMessage("Automation Platform", "AP0034:AuthFileEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!")
        ]
        private void CheckPlugIns()
        {
            XmlDocument xmlconfig = new XmlDocument();
            xmlconfig.XmlResolver = null;
            Dictionary<Guid, string> dictExpectedSafetyPlugins = new Dictionary<Guid, string>();

            s_bIsSafetyConfigurationValid = false;
            s_stSafetyConfigurationVerificationMessages = string.Empty;
            s_listReleasedForProducts = new List<string>();

            if (!File.Exists(s_stManifestPath))
            {
                s_stSafetyConfigurationVerificationMessages += "- Safety-manifest '" + s_stManifestFile + "' not found in '" + s_stManifestFolder + "'." + Environment.NewLine;
            }
            else
            {
                try
                {
                    xmlconfig.Load(s_stManifestPath);

                    Assembly myAssembly = Assembly.GetExecutingAssembly();
                    Trace.Assert(null != myAssembly, "SafetyVersionID: Couldn't get ExecutingAssembly");

                    Stream myStream = myAssembly.GetManifestResourceStream(RESOURCE_PATH_MANIFEST_XSD);
                    Trace.Assert(null != myStream, "SafetyVersionID: Couldn't read resource '" + RESOURCE_PATH_MANIFEST_XSD + "'");

                    XmlReader reader = XmlReader.Create(myStream);
                    Trace.Assert(null != reader, "SafetyVersionID: Couldn't open XSD-Resource");

                    xmlconfig.Schemas.Add(null, reader);
                    reader.Close();
                    myStream.Close();

                    s_stXmlValidationMessages = string.Empty;

                    xmlconfig.Validate(SafetyVersionXmlValidationEventHandler);

                    // Only Invalid stops here; a NotKnown result continues to the content checks.
                    if (xmlconfig.SchemaInfo.Validity == XmlSchemaValidity.Invalid)
                    {
                        s_stSafetyConfigurationVerificationMessages += "- Safety-manifest has invalid XML." + Environment.NewLine + s_stXmlValidationMessages + Environment.NewLine;
                        return;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    s_stXmlValidationMessages = string.Empty;
                }
                catch (Exception ex)
                {
                    s_stSafetyConfigurationVerificationMessages += "- Safety-manifest not accessible or invalid XML:  " + ex.Message + Environment.NewLine;
                    return;
                }

                try
                {
                    string stXPath = "//Configuration";
                    string stRootNode = xmlconfig.SelectSingleNode(stXPath).FirstChild.Name;

                    if (!stRootNode.Equals("SafetySIL3"))
                    {
                        s_stSafetyConfigurationVerificationMessages += "- Safety-manifest has an unexpected type: '" + stRootNode + "'." + Environment.NewLine;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    stXPath = "//Configuration/SafetySIL3/General/ProductName";
                    // The name and version are loaded into static state. A missing element causes
                    // a null reference, which the catch reports as an unexpected error.
                    s_stLoadedSafetyProductName = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();

                    stXPath = "//Configuration/SafetySIL3/General/ProductVersion";
                    s_stLoadedSafetyProductVersion = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();

                    stXPath = "//Configuration/SafetySIL3/Protection/SafetySignature";
                    string stSignature = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();

                    // The signed text starts with name|Vversion, so Safe and 2.0.1 give
                    // Safe|V2.0.1. and a newline. One line per approved product title follows,
                    // then the requirement lines.
                    string stGeneralSection = s_stLoadedSafetyProductName + "|V" + s_stLoadedSafetyProductVersion + "." + Environment.NewLine;

                    // Unlike in the base manifest, the approved-products element is required. If
                    // it is missing, SelectSingleNode returns null, the access throws, and the
                    // catch ends the check.
                    foreach (XmlNode releasedNode in xmlconfig.SelectSingleNode("//Configuration/SafetySIL3/General/ApprovedForProducts").ChildNodes)
                    {
                        stGeneralSection += releasedNode.InnerText.Trim() + "." + Environment.NewLine;

                        if (s_listReleasedForProducts.Contains(releasedNode.InnerText.Trim()))
                        {
                            s_stSafetyConfigurationVerificationMessages += "- Double definition of ProductTitle '" + releasedNode.InnerText.Trim() + "' in Safety-manifest." + Environment.NewLine;
                        }
                        else
                        {
                            s_listReleasedForProducts.Add(releasedNode.InnerText.Trim());
                        }
                    }

                    string stPluginRequirementDataForCrcCheck = string.Empty;
                    string stConfigurationVerificationMessages = string.Empty;
                    this.CheckManifestSectionPluginRequirements(xmlconfig.SelectNodes("//Configuration/SafetySIL3/Requirements/PluginRequirement"),
                                                                out stPluginRequirementDataForCrcCheck,
                                                                out dictExpectedSafetyPlugins,
                                                                out stConfigurationVerificationMessages);

                    stGeneralSection += stPluginRequirementDataForCrcCheck;
                    s_stSafetyConfigurationVerificationMessages += stConfigurationVerificationMessages;

                    // Scans every plug-in in the cache, not only the listed ones, so a
                    // safety-flagged plug-in missing from the manifest is also found.
                    IEnumerable<Guid> knownPlugins = s_componentMgr.PlugInCache.GetPlugInsFast();

                    foreach (Guid plugInGuid in knownPlugins)
                    {
                        IEnumerable<Version> versions = s_componentMgr.PlugInCache.GetPlugInVersionsFast(plugInGuid);
                        VersionConstraint versConstr = s_activeProfile.GetVersionConstraint(plugInGuid);

                        // Plug-ins with no cached versions, or with no constraint in the active
                        // profile, are not loaded and are skipped.
                        if (versions == null || null == versConstr)
                        {
                            continue;
                        }
                        else
                        {
                            DoNothingButRespectCodingRules();
                        }

                        Version resolvedVersion = versConstr.FindVersionFast(versions);
                        PlugInName plugInName = new PlugInName(plugInGuid, resolvedVersion);
                        PlugInInformation plugInInfo = s_componentMgr.PlugInCache.GetPlugInInformation(plugInName);

                        bool bIsSafetyComponent = false;

                        // Safety status comes from the installed plug-in's key flags, compared
                        // exactly.
                        foreach (string stFlag in plugInInfo.PlugInKeyFlagsFast)
                        {
                            if (stFlag.Equals(SAFETY_FLAG))
                            {
                                bIsSafetyComponent = true;
                                break;
                            }
                            else
                            {
                                DoNothingButRespectCodingRules();
                            }
                        }

                        if (bIsSafetyComponent)
                        {
                            // dictExpectedSafetyPlugins holds only requirements whose Flags
                            // contain the safety flag, so a plug-in listed without that flag is
                            // also reported here.
                            if (!dictExpectedSafetyPlugins.ContainsKey(plugInGuid))
                            {
                                s_stSafetyConfigurationVerificationMessages += "- Plugin '" + plugInInfo.Title + "' with Guid '" + plugInGuid.ToString() + "' is tagged with Safety-Flag '" + SAFETY_FLAG + "' but is not listed in Safety-Manifest." + Environment.NewLine;
                            }
                            else
                            {
                                DoNothingButRespectCodingRules();
                            }
                        }
                        else
                        {
                            DoNothingButRespectCodingRules();
                        }
                    }

                    byte[] bArray = Encoding.ASCII.GetBytes(stGeneralSection);

                    SafetyCrcCalculator crcCalc = new SafetyCrcCalculator();
                    // The calculated checksum must equal the decimal SafetySignature value from
                    // the manifest.
                    s_uiCalculatedManifestRequirementsCRC32 = crcCalc.CalculateEther32Crc(UI_SAFETYMANIFESTCRC32_STARTVALUE, bArray);

                    if (s_uiCalculatedManifestRequirementsCRC32 != Convert.ToUInt32(stSignature))
                    {
                        s_stSafetyConfigurationVerificationMessages += "- Error #" + s_uiCalculatedManifestRequirementsCRC32.ToString("0") + ": Invalid SafetySignature for Safety-Manifest." + Environment.NewLine;
                    }
                    else
                    {
                        // Computed from the loaded name, version and base title; the version
                        // getters compare against this value.
                        s_uiLoadedProductInfosCRC32 = this.CalculateProductInfoCRC32(s_stLoadedSafetyProductName, s_stLoadedSafetyProductVersion, s_stLoadedBaseProductTitle);
                    }
                }
                catch (Exception ex)
                {
                    s_stSafetyConfigurationVerificationMessages += "- Unexpected error during check of Safety-Configuration:  " + ex.Message;
                    return;
                }

                if (s_stSafetyConfigurationVerificationMessages.Equals(string.Empty))
                {
                    s_bIsSafetyConfigurationValid = true;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
        }

        /// <summary>
        /// Checks command customizations against the safety plug-ins of the safety manifest. Each
        /// original command may be overridden by at most one tight customization, and any
        /// customization owned by a safety plug-in must be tight. It runs only through
        /// FinishChecks, not at construction, and reloads the safety manifest without schema
        /// validation.
        /// </summary>
        [
            SuppressMessage("Automation Platform", "AP0035:AuthFileStreamEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!"),
            SuppressMessage("Automation Platform", "AP0034:AuthFileEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!")
        ]
        private void CheckCommands()
        {
            List<Guid> commandCustomizations = new List<Guid>();
            List<Guid> safetyPlugins = new List<Guid>();

            XmlDocument xmlconfig = new XmlDocument();
            xmlconfig.XmlResolver = null;

            s_bAreCommandCustomizationsCorrect = false;
            s_stCommandCustomizationsVerificationMessages = string.Empty;

            try
            {
                xmlconfig.Load(s_stManifestPath);
                // Safety plug-ins are selected with XPath contains(), a substring test on the
                // Flags text, not the ';'-token match used in
                // CheckManifestSectionPluginRequirements.
                foreach (XmlNode node in xmlconfig.SelectNodes("//Configuration/SafetySIL3/Requirements/PluginRequirement[contains(Flags, '" + SAFETY_FLAG + "')]"))
                {
                    string stGuid = node.Attributes.GetNamedItem("guid").InnerText.Trim();
                    safetyPlugins.Add(new Guid(stGuid));
                }
            }
            catch (Exception ex)
            {
                // A load failure is reported with its stack trace and leaves safetyPlugins empty.
                // The loop below still runs, and the non-empty message keeps the flag false.
                s_stCommandCustomizationsVerificationMessages += "- Exception occurred during opening of Manifest-file: " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine;
            }

            foreach (Guid oGuid in APEnvironment.CustomizedCommands)
            {
                Type customizedCmdType = APEnvironment.GetTheType(oGuid);
                ICustomizedCommand customizedCmd = APEnvironment.TryCreateCustomizedCommand(oGuid);
                Trace.Assert(null != customizedCmdType, "APEnvironment failed to resolve type for customized command with Guid '" + oGuid.ToString() + "'");
                Trace.Assert(null != customizedCmd, "APEnvironment failed to create customized command with Guid '" + oGuid.ToString() + "'");

                object customizedCmdObj = APEnvironment.TryCreateObject(oGuid);
                object originalCmdObj = APEnvironment.TryCreateObject(customizedCmd.OriginalCommandGuid);
                Trace.Assert(null != customizedCmdObj, "APEnvironment failed to create object for customized command with Guid '" + oGuid.ToString() + "'");
                Trace.Assert(null != originalCmdObj, "APEnvironment failed to create object for original command with Guid '" + customizedCmd.OriginalCommandGuid.ToString() + "'");

                // Readable description used in both error messages. Plug-in names are the simple
                // assembly names, meaning the text before the first comma of the full assembly
                // name.
                string stCustomizedDetails = "Command '" + customizedCmdObj.GetType().Name + "' with Guid '" + oGuid.ToString() + "' from Plugin '" + customizedCmdObj.GetType().Assembly.GetName().ToString().Split(',')[0] +
                                             "' overrides '" + originalCmdObj.GetType().Name + "' with Guid '" + customizedCmd.OriginalCommandGuid + "' from Plugin: '" +
                                             originalCmdObj.GetType().Assembly.GetName().ToString().Split(',')[0] + "'.";

                // Tight customizations are tracked by original command Guid. The first one for a
                // command is recorded, and each further tight customization of the same command is
                // reported.
                if (typeof(IIsTightCommandCustomization).IsAssignableFrom(customizedCmdType))
                {
                    if (commandCustomizations.Contains(customizedCmd.OriginalCommandGuid))
                    {
                        s_stCommandCustomizationsVerificationMessages += "- Command already overloaded: " + stCustomizedDetails + Environment.NewLine;
                    }
                    else
                    {
                        commandCustomizations.Add(customizedCmd.OriginalCommandGuid);
                    }
                }
                else
                {
                    // A non-tight customization is an error only when its owning plug-in is a
                    // safety plug-in. The direct cast throws if the owning component is of another
                    // type.
                    OwningPlugInComponent owningPlugin = (OwningPlugInComponent)APEnvironment.GetTypeInformation(oGuid).OwningComponent;
                    Trace.Assert(null != owningPlugin, "APEnvironment failed to resolve owwning component for customized command with Guid '" + oGuid.ToString() + "'");
                    if (safetyPlugins.Contains(owningPlugin.PlugInName.Guid))
                    {
                        s_stCommandCustomizationsVerificationMessages += "- Command is missing IIsTightCommand-Attribute: " + stCustomizedDetails + Environment.NewLine;
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }
                }
            }

            if (s_stCommandCustomizationsVerificationMessages.Equals(string.Empty))
            {
                s_bAreCommandCustomizationsCorrect = true;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }
        }

        /// <summary>
        /// Checks the safety manifest's dependency mappings in three dependent passes (assemblies,
        /// then types, then interfaces) and verifies DependencySignature over the canonical text of
        /// all three. It fills the static mapping dictionaries returned by the getters below.
        /// Source plug-ins cover every mapped assembly the profile constrains; destinations are
        /// those whose mapped version differs from the resolved one; types and interfaces must
        /// belong to destinations. An exception ends the passes, and the flag is set only when no
        /// message was added.
        /// </summary>
        [
            SuppressMessage("Automation Platform", "AP0034:AuthFileEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!"),
            SuppressMessage("Automation Platform", "AP0035:AuthFileStreamEnforcement", Justification = "Access to Non-SafetySIL3-AutomationPlatform-components from SK1-components are prohibited!")
        ]
        private void CheckDependencyRelocations()
        {
            XmlDocument xmlconfig = new XmlDocument();
            xmlconfig.XmlResolver = null;

            s_bAreSpecificAssembliesLoadedCorrectly = false;
            s_stSpecificAssembliesLoadedVerificationMessages = string.Empty;

            string stMappedAssembliesManifestData = string.Empty;
            string stXPath = string.Empty;
            // Defaults to 0, so a load failure still leaves a numeric value for the final
            // comparison.
            string stManifestDependiciesSignature = "0";

            try
            {
                // Reloaded without schema validation. A missing DependencySignature element throws
                // here and is reported together with load errors.
                xmlconfig.Load(s_stManifestPath);
                stXPath = "//Configuration/SafetySIL3/Protection/DependencySignature";
                stManifestDependiciesSignature = xmlconfig.SelectSingleNode(stXPath).InnerText.Trim();
            }
            catch (Exception ex)
            {
                s_stSpecificAssembliesLoadedVerificationMessages += "- Exception occurred while opening DependenciesManifest-file: " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine;
            }

            try
            {
                foreach (XmlNode mappedAssembliesNodes in xmlconfig.SelectNodes("//Configuration/SafetySIL3/DependencyMappings/MappedAssemblies/MappedAssembly"))
                {
                    // Defaults apply to missing child elements. The default Guid text is the empty
                    // Guid in braces, while a supplied Guid is kept as the lower-cased manifest
                    // text, with braces only if written there.
                    Guid mapAssPluginGuid = Guid.Empty;
                    string stMapAssPluginGuid = "{" + mapAssPluginGuid.ToString().ToLower() + "}";
                    string stMapAssAssemblyName = "unknown.plugin";
                    string stMapAssAssemblyTitle = "unknown";
                    string stMapAssAssemblyVersion = "0.0.0";

                    foreach (XmlNode mappedAssembly in mappedAssembliesNodes.ChildNodes)
                    {
                        switch (mappedAssembly.Name)
                        {
                            case "MapAssPluginGuid":
                                {
                                    stMapAssPluginGuid = mappedAssembly.InnerText.Trim().ToLower();
                                    // A malformed Guid throws FormatException, which ends all
                                    // three passes through the outer catch.
                                    mapAssPluginGuid = new Guid(stMapAssPluginGuid);
                                    break;
                                }
                            case "MapAssAssemblyName":
                                {
                                    stMapAssAssemblyName = mappedAssembly.InnerText.Trim();
                                    break;
                                }
                            case "MapAssAssemblyTitle":
                                {
                                    stMapAssAssemblyTitle = mappedAssembly.InnerText.Trim();
                                    break;
                                }
                            case "MapAssAssemblyVersion":
                                {
                                    stMapAssAssemblyVersion = mappedAssembly.InnerText.Trim();
                                    break;
                                }
                        }
                    }

                    // Canonical line for the signature, MapAss_guid|name|title|version followed by
                    // a period and a newline. It is built from the text, so the way a Guid is
                    // written matters.
                    stMappedAssembliesManifestData += "MapAss_" + stMapAssPluginGuid + "|" +
                                                         stMapAssAssemblyName + "|" +
                                                         stMapAssAssemblyTitle + "|" +
                                                         stMapAssAssemblyVersion + "." + Environment.NewLine;

                    VersionConstraint versConstr = s_activeProfile.GetVersionConstraint(mapAssPluginGuid);

                    // A mapping for a plug-in that the active profile does not constrain is
                    // reported and added to no dictionary.
                    if (null != versConstr)
                    {
                        if (!s_dictMappedSourcePlugins.ContainsKey(mapAssPluginGuid))
                        {
                            // Values are stored as version, assembly name, title, in that order,
                            // in both the source and destination dictionaries.
                            s_dictMappedSourcePlugins.Add(mapAssPluginGuid, new string[3] { stMapAssAssemblyVersion, stMapAssAssemblyName, stMapAssAssemblyTitle });
                        }
                        else
                        {
                            s_stSpecificAssembliesLoadedVerificationMessages += "- Double definition of assembly-MappingSource-key: PluginGuid='" + stMapAssPluginGuid + "'." + Environment.NewLine;
                        }

                        ExactVersionConstraint specificVersion = new ExactVersionConstraint(new Version(stMapAssAssemblyVersion));
                        IEnumerable<Version> versions = s_componentMgr.PlugInCache.GetPlugInVersionsFast(mapAssPluginGuid);
                        Version resolvedVersion = versConstr.FindVersionFast(versions);

                        // A mapped version that differs from the profile's resolved version makes
                        // the plug-in a relocation destination; for example, mapping 1.0.0 while
                        // the profile resolves 1.1.0 records a destination. As in the requirement
                        // check, the comparison is on strings.
                        if (!stMapAssAssemblyVersion.Equals(resolvedVersion.ToString()))
                        {
                            if (!s_dictMappedDestinationPlugins.ContainsKey(mapAssPluginGuid))
                            {
                                s_dictMappedDestinationPlugins.Add(mapAssPluginGuid, new string[3] { stMapAssAssemblyVersion, stMapAssAssemblyName, stMapAssAssemblyTitle });
                            }
                            else
                            {
                                s_stSpecificAssembliesLoadedVerificationMessages += "- Double definition of assembly-MappingDestination-key: PluginGuid='" + stMapAssPluginGuid + "'." + Environment.NewLine;
                            }
                        }
                        else
                        {
                            // When the mapped version is the one already loaded, the safety
                            // manifest must contain a PluginRequirement with the same Guid and
                            // Version.
                            if (!this.CheckForMatchingPluginRequirement(mapAssPluginGuid,
                                                                        resolvedVersion,
                                                                        xmlconfig.SelectNodes("//Configuration/SafetySIL3/Requirements/PluginRequirement")))
                            {
                                s_stSpecificAssembliesLoadedVerificationMessages += "- Version of assembly-Mapping matches entry in profile without defining PluginRequirement in Safety-manifest: PluginGuid='" + stMapAssPluginGuid + "', Version='" + stMapAssAssemblyVersion + "'." + Environment.NewLine;
                            }
                            else
                            {
                                DoNothingButRespectCodingRules();
                            }
                        }

                        // The mapped assembly must exist on disk at PlugInsFolder\lower-case
                        // guid\version\name.dll, whether or not it is a destination.
                        string stMappedSourcePlugin = Path.Combine(s_componentMgr.PlugInsFolder, mapAssPluginGuid.ToString().ToLower(), stMapAssAssemblyVersion, stMapAssAssemblyName + ".dll");
                        if (!File.Exists(stMappedSourcePlugin))
                        {
                            s_stSpecificAssembliesLoadedVerificationMessages += "- Expected assembly '" + stMapAssPluginGuid + "' not found at: '" + stMappedSourcePlugin + "'." + Environment.NewLine;
                        }
                        else
                        {
                            DoNothingButRespectCodingRules();
                        }
                    }
                    else
                    {
                        s_stSpecificAssembliesLoadedVerificationMessages += "- Assembly with Guid '" + stMapAssPluginGuid + "' (" + stMapAssAssemblyTitle + ") for DependencyRelocation not found in current profile in any version." + Environment.NewLine;
                    }
                }

                // Second pass: each type names a plug-in Guid, which must already be a destination
                // from the first pass, so the order of the passes matters.
                foreach (XmlNode mappedTypeNodes in xmlconfig.SelectNodes("//Configuration/SafetySIL3/DependencyMappings/MappedTypes/MappedType"))
                {
                    Guid mapTypGuid = Guid.Empty;
                    string stMapTypGuid = "{" + mapTypGuid.ToString().ToLower() + "}";
                    string stMapTypName = string.Empty;
                    Guid mapTypPluginGuid = Guid.Empty;
                    string stMapTypPluginGuid = "{" + mapTypPluginGuid.ToString().ToLower() + "}";

                    foreach (XmlNode mappedType in mappedTypeNodes.ChildNodes)
                    {
                        switch (mappedType.Name)
                        {
                            case "MapTypGuid":
                                {
                                    stMapTypGuid = mappedType.InnerText.Trim().ToLower();
                                    mapTypGuid = new Guid(stMapTypGuid);
                                    break;
                                }
                            case "MapTypPluginGuid":
                                {
                                    stMapTypPluginGuid = mappedType.InnerText.Trim().ToLower();
                                    mapTypPluginGuid = new Guid(stMapTypPluginGuid);
                                    break;
                                }
                            case "MapTypName":
                                {
                                    stMapTypName = mappedType.InnerText.Trim();
                                    break;
                                }
                        }
                    }

                    stMappedAssembliesManifestData += "MapTyp_" + stMapTypGuid + "|" + stMapTypName + "|" + stMapTypPluginGuid + "." + Environment.NewLine;

                    // Type Guids and type names must each be unique among accepted types.
                    // Duplicates are reported and the first entry kept.
                    if (s_dictMappedDestinationPlugins.ContainsKey(mapTypPluginGuid))
                    {
                        if (!s_dictMappedTypeGuids.ContainsKey(mapTypGuid))
                        {
                            s_dictMappedTypeGuids.Add(mapTypGuid, mapTypPluginGuid);
                        }
                        else
                        {
                            s_stSpecificAssembliesLoadedVerificationMessages += "- Double definition of key: TypeGuid='" + stMapTypGuid + "'." + Environment.NewLine;
                        }

                        if (!s_dictMappedTypeNames.ContainsKey(stMapTypName))
                        {
                            s_dictMappedTypeNames.Add(stMapTypName, mapTypPluginGuid);
                        }
                        else
                        {
                            s_stSpecificAssembliesLoadedVerificationMessages += "- Double definition of key: TypeName='" + stMapTypName + "'." + Environment.NewLine;
                        }
                    }
                    else
                    {
                        s_stSpecificAssembliesLoadedVerificationMessages += "- PluginGuid '" + stMapTypPluginGuid + "' for Type: Guid='" + stMapTypGuid + "', TypeName='" + stMapTypName + "' not found in MappedAssemblies." + Environment.NewLine;
                    }
                }

                // Third pass: each interface lists implementing type Guids separated by ';', and
                // each one must be a type accepted in the second pass.
                foreach (XmlNode mappedInterfaceNodes in xmlconfig.SelectNodes("//Configuration/SafetySIL3/DependencyMappings/MappedInterfaces/MappedInterface"))
                {
                    string stMapItfInterfaceName = string.Empty;
                    string stMapItfImplementingTypeGuids = string.Empty;
                    string stMapItfImplementingTypeGuidsUnknown = string.Empty;
                    List<Guid> mapItfImplementingTypeGuidsList = new List<Guid>();
                    bool bAllGuidsKnown = false;

                    foreach (XmlNode mappedInterface in mappedInterfaceNodes.ChildNodes)
                    {
                        switch (mappedInterface.Name)
                        {
                            case "MapItfInterfaceName":
                                {
                                    stMapItfInterfaceName = mappedInterface.InnerText.Trim();
                                    break;
                                }
                            case "MapItfImplementingTypeGuids":
                                {
                                    stMapItfImplementingTypeGuids = mappedInterface.InnerText.Trim();
                                    bAllGuidsKnown = true;

                                    // Each part is trimmed and parsed. An empty part, such as one
                                    // after a trailing ';', is not a Guid and throws, which ends
                                    // the passes through the outer catch.
                                    foreach (string stMapTypGuid in stMapItfImplementingTypeGuids.ToLower().Split(';'))
                                    {
                                        Guid mapTypGuid = new Guid(stMapTypGuid.Trim());

                                        if (s_dictMappedTypeGuids.ContainsKey(mapTypGuid))
                                        {
                                            mapItfImplementingTypeGuidsList.Add(mapTypGuid);
                                        }
                                        else
                                        {
                                            // Each unknown Guid is added with a leading ';'; the
                                            // message drops the first one with Substring(1).
                                            stMapItfImplementingTypeGuidsUnknown += ";" + stMapTypGuid;
                                            bAllGuidsKnown = false;
                                        }
                                    }

                                    break;
                                }
                        }
                    }

                    // Canonical line MapItf_name|Guids_ followed by the raw Guid-list text, a
                    // period and a newline.
                    stMappedAssembliesManifestData += "MapItf_" + stMapItfInterfaceName + "|Guids_" + stMapItfImplementingTypeGuids + "." + Environment.NewLine;

                    // Example: for a;b with a known and b unknown, the list holds a,
                    // bAllGuidsKnown is false, and the message names b. The interface is added
                    // only when every Guid is known and its name is not yet mapped. When no Guid
                    // is known, a separate message repeats the whole list.
                    if (mapItfImplementingTypeGuidsList.Count > 0)
                    {
                        if (!s_dictMappedInterfaces.ContainsKey(stMapItfInterfaceName))
                        {
                            if (bAllGuidsKnown)
                            {
                                s_dictMappedInterfaces.Add(stMapItfInterfaceName, mapItfImplementingTypeGuidsList);
                            }
                            else
                            {
                                s_stSpecificAssembliesLoadedVerificationMessages += "- Mapping for interface '" + stMapItfInterfaceName + "' lists Guids unknown to DependencyMappings: Guids='" + stMapItfImplementingTypeGuidsUnknown.Substring(1) + "'." + Environment.NewLine;
                            }
                        }
                        else
                        {
                            s_stSpecificAssembliesLoadedVerificationMessages += "- Double definition of key: InterfaceName='" + stMapItfInterfaceName + "'." + Environment.NewLine;
                        }
                    }
                    else
                    {
                        s_stSpecificAssembliesLoadedVerificationMessages += "- Implementing TypeGuids for the mapping of interface '" + stMapItfInterfaceName + "' are not listed in MappedTypes: '" + stMapItfImplementingTypeGuids + "'." + Environment.NewLine;
                    }
                }

                byte[] bArray = Encoding.ASCII.GetBytes(stMappedAssembliesManifestData);

                SafetyCrcCalculator crcCalc = new SafetyCrcCalculator();
                // The CRC over all mapping lines, in manifest order, must equal
                // DependencySignature. When loading failed, the comparison uses the default 0 and
                // the load message is already recorded.
                s_uiCalculatedManifestDependenciesCRC32 = crcCalc.CalculateEther32Crc(UI_SAFETYMANIFESTCRC32_STARTVALUE, bArray);

                if (s_uiCalculatedManifestDependenciesCRC32 != Convert.ToUInt32(stManifestDependiciesSignature))
                {
                    s_stSpecificAssembliesLoadedVerificationMessages += "- Error #" + s_uiCalculatedManifestDependenciesCRC32.ToString("0") + ": Invalid DependencySignature for Safety-Manifest." + Environment.NewLine;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any pass are reported with their stack trace; dictionary entries
                // added before the failure remain.
                s_stSpecificAssembliesLoadedVerificationMessages += "- Exception occurred while reading DependenciesManifest-file: " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine;
            }

            if (s_stSpecificAssembliesLoadedVerificationMessages.Equals(string.Empty))
            {
                s_bAreSpecificAssembliesLoadedCorrectly = true;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }
        }

        /// <summary>
        /// Cross-checks the two manifests. The pair passes if the safety manifest approves the base
        /// product title or the base manifest approves the safety version. Only when neither side
        /// approves are two messages added, each listing what that side does approve. The values
        /// come from CheckElreviaManifest and CheckPlugIns and keep their defaults if those checks
        /// returned early.
        /// </summary>
        private void CheckManifestsConnection()
        {
            s_bIsManifestsConnectionValid = false;
            s_stManifestsConnectionMessages = string.Empty;

            if (!s_listReleasedForProducts.Contains(s_stLoadedBaseProductTitle))
            {
                if (!s_listReleasedForSafetyVersions.Contains(s_stLoadedSafetyProductVersion))
                {
                    // String.Join with the separator '; ' inside the outer quotes gives 'A'; 'B'
                    // for approvals A and B.
                    s_stManifestsConnectionMessages += "- The current Safety-version '" + s_stLoadedSafetyProductVersion + "' is not approved for running on '" + s_stLoadedBaseProductTitle + "', it is approved for: '" + String.Join("'; '", s_listReleasedForProducts.ToArray()) + "'." + Environment.NewLine;
                    s_stManifestsConnectionMessages += "- The current Product '" + s_stLoadedBaseProductTitle + "' is not approved for running Safety-version '" + s_stLoadedSafetyProductVersion + "', it is approved for: '" + String.Join("'; '", s_listReleasedForSafetyVersions.ToArray()) + "'." + Environment.NewLine;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }
            else
            {
                DoNothingButRespectCodingRules();
            }

            if (s_stManifestsConnectionMessages.Equals(string.Empty))
            {
                s_bIsManifestsConnectionValid = true;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }
        }

        /// <summary>
        /// Returns true at the first requirement whose guid attribute and Version element equal the
        /// given values. Version objects are compared, so 1.2 and 1.2.0 differ because their Build
        /// components differ. A requirement without a Version element or with an unparsable value
        /// throws to the caller.
        /// </summary>
        private bool CheckForMatchingPluginRequirement(Guid guid, Version version, XmlNodeList xmlNodes)
        {
            bool bIsMatchingRequirementFound = false;

            foreach (XmlNode node in xmlNodes)
            {
                Guid requirementGuid = new Guid(node.Attributes.GetNamedItem("guid").InnerText.Trim());
                Version requirementVersion = new Version(node.SelectSingleNode("Version").InnerText.Trim());

                if (guid == requirementGuid && version == requirementVersion)
                {
                    bIsMatchingRequirementFound = true;
                    break;
                }
                else
                {
                    DoNothingButRespectCodingRules();
                }
            }

            return bIsMatchingRequirementFound;
        }

        #endregion

        #region internal members

        /// <summary>
        /// Runs the deferred command check once. The first call sets s_bLateChecksDone before
        /// checking, so later calls, including those from the version getters, reuse the stored
        /// result.
        /// </summary>
        internal void FinishChecks()
        {
            if (!s_bLateChecksDone)
            {
                s_bLateChecksDone = true;
                CheckCommands();
            }
            else
            {
                DoNothingButRespectCodingRules();
            }
        }

        /// <summary>
        /// Creates the singleton on first access under s_oLock. The constructor stores itself into
        /// s_myInstance and runs the startup checks, so the first access pays their full cost and
        /// every later one returns the same object.
        /// </summary>
        internal static SafetyVersionChecker Instance
        {
            get
            {
                lock (s_oLock)
                {
                    if (null == s_myInstance)
                    {
                        s_myInstance = new SafetyVersionChecker();
                    }
                    else
                    {
                        DoNothingButRespectCodingRules();
                    }

                    return s_myInstance;
                }
            }
        }

        /// <summary>
        /// True when all four startup checks passed. It leaves out the command check, so it can be
        /// answered before FinishChecks has run.
        /// </summary>
        internal bool IsValidRelocationInstallation()
        {
            bool bIsValid = (
                             s_bIsElreviaConfigurationValid &&
                             s_bIsSafetyConfigurationValid &&
                             s_bAreSpecificAssembliesLoadedCorrectly &&
                             s_bIsManifestsConnectionValid
                            );

            return bIsValid;
        }

        /// <summary>
        /// Adds the command check to the startup checks; it stays false until FinishChecks has run
        /// and found no problem.
        /// </summary>
        internal bool IsValidSafetyInstallation()
        {
            bool bIsValid = (
                             this.IsValidRelocationInstallation() &&
                             s_bAreCommandCustomizationsCorrect
                            );

            return bIsValid;
        }

        /// <summary>
        /// Returns the static dictionary itself, keyed by plug-in Guid with version, assembly name
        /// and title. It holds only plug-ins whose mapped version differs from the resolved one.
        /// </summary>
        internal Dictionary<Guid, string[]> GetMappedDestinationPlugins()
        {
            return s_dictMappedDestinationPlugins;
        }

        /// <summary>
        /// Returns the static dictionary of every mapped assembly whose plug-in the profile
        /// constrains, with the same value layout.
        /// </summary>
        internal Dictionary<Guid, string[]> GetMappedSourcePlugins()
        {
            return s_dictMappedSourcePlugins;
        }

        /// <summary>
        /// Maps each accepted type Guid to the destination plug-in Guid it belongs to.
        /// </summary>
        internal Dictionary<Guid, Guid> GetMappedTypeGuids()
        {
            return s_dictMappedTypeGuids;
        }

        /// <summary>
        /// Maps interface names to their implementing type Guids; only interfaces whose Guids were
        /// all accepted types appear.
        /// </summary>
        internal Dictionary<string, List<Guid>> GetMappedInterfaces()
        {
            return s_dictMappedInterfaces;
        }

        /// <summary>
        /// Builds name Vversion (title); for example, Prod, 1.2.3 and Base give Prod V1.2.3 (Base).
        /// A non-null override must have 1 to 1024 characters and replaces the loaded value, while
        /// null keeps it. The method first runs the deferred checks and throws
        /// InvalidInstallationException with all messages if any check failed, then verifies the
        /// loaded values by recomputing their checksum.
        /// </summary>
        internal string GetFullVersionString(string stOverwriteSafetyProductName, string stOverwriteBaseProductTitle)
        {
            if (null != stOverwriteSafetyProductName && (stOverwriteSafetyProductName.Length > MAX_LENGTH_TITLE || stOverwriteSafetyProductName.Length < 1))
            {
                throw new ArgumentOutOfRangeException("stOverwriteSafetyProductName.Length = " + stOverwriteSafetyProductName.Length);
            }

            if (null != stOverwriteBaseProductTitle && (stOverwriteBaseProductTitle.Length > MAX_LENGTH_TITLE || stOverwriteBaseProductTitle.Length < 1))
            {
                throw new ArgumentOutOfRangeException("stOverwriteBaseProductTitle.Length = " + stOverwriteBaseProductTitle.Length);
            }

            this.FinishChecks();

            if (!this.IsValidSafetyInstallation())
            {
                // The flags follow the messages in the order base, safety, commands, assemblies,
                // connection; for example, (True-True-False-True-True) when only the command check
                // failed.
                throw new InvalidInstallationException("Errors: " + s_stElreviaConfigurationVerificationMessages + s_stSafetyConfigurationVerificationMessages + s_stCommandCustomizationsVerificationMessages + s_stSpecificAssembliesLoadedVerificationMessages + s_stManifestsConnectionMessages + " (" +
                                                        s_bIsElreviaConfigurationValid.ToString() + "-" +
                                                        s_bIsSafetyConfigurationValid.ToString() + "-" +
                                                        s_bAreCommandCustomizationsCorrect.ToString() + "-" +
                                                        s_bAreSpecificAssembliesLoadedCorrectly.ToString() + "-" +
                                                        s_bIsManifestsConnectionValid.ToString() + ")");
            }

            // A mismatch with the checksum stored during the checks means one of the three static
            // strings has changed since. The safety check is then marked invalid for the rest of
            // the run, and the call throws.
            uint calculatedProductInfoCRC32 = this.CalculateProductInfoCRC32(s_stLoadedSafetyProductName, s_stLoadedSafetyProductVersion, s_stLoadedBaseProductTitle);

            if (s_uiLoadedProductInfosCRC32 != calculatedProductInfoCRC32)
            {
                s_stSafetyConfigurationVerificationMessages += "- Stored Data (SafetyProductName='" + s_stLoadedSafetyProductName + "', SafetyProductVersion='" + s_stLoadedSafetyProductVersion + "', BaseProductTitle='" + s_stLoadedBaseProductTitle + "') corrupted in GetFullVersionString! (" + s_uiLoadedProductInfosCRC32 + "." + calculatedProductInfoCRC32 + ")." + Environment.NewLine;
                s_bIsSafetyConfigurationValid = false;

                throw new InvalidInstallationException("Emergency! " + s_stElreviaConfigurationVerificationMessages + s_stSafetyConfigurationVerificationMessages + s_stCommandCustomizationsVerificationMessages + s_stSpecificAssembliesLoadedVerificationMessages + s_stManifestsConnectionMessages + " (" +
                                                        s_uiLoadedProductInfosCRC32.ToString() + "!=" +
                                                        calculatedProductInfoCRC32.ToString() + ")");
            }

            string stProdNameToUse = s_stLoadedSafetyProductName;
            string stBasProdTitleToUse = s_stLoadedBaseProductTitle;

            if (null != stOverwriteSafetyProductName)
            {
                stProdNameToUse = stOverwriteSafetyProductName;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }

            if (null != stOverwriteBaseProductTitle)
            {
                stBasProdTitleToUse = stOverwriteBaseProductTitle;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }

            return stProdNameToUse + " V" + s_stLoadedSafetyProductVersion + " (" + stBasProdTitleToUse + ")";
        }

        /// <summary>
        /// Same guards and checks as GetFullVersionString, but the result leaves out the base
        /// product title; for example, Prod and 1.2.3 give Prod V1.2.3.
        /// </summary>
        internal string GetPartialVersionString(string stOverwriteSafetyProductName)
        {
            if (null != stOverwriteSafetyProductName && (stOverwriteSafetyProductName.Length > MAX_LENGTH_TITLE || stOverwriteSafetyProductName.Length < 1))
            {
                throw new ArgumentOutOfRangeException("stOverwriteSafetyProductName.Length = " + stOverwriteSafetyProductName.Length);
            }

            this.FinishChecks();

            if (!this.IsValidSafetyInstallation())
            {
                throw new InvalidInstallationException("Errors: " + s_stElreviaConfigurationVerificationMessages + s_stSafetyConfigurationVerificationMessages + s_stCommandCustomizationsVerificationMessages + s_stSpecificAssembliesLoadedVerificationMessages + " (" +
                                                        s_bIsElreviaConfigurationValid.ToString() + "-" +
                                                        s_bIsSafetyConfigurationValid.ToString() + "-" +
                                                        s_bAreCommandCustomizationsCorrect.ToString() + "-" +
                                                        s_bAreSpecificAssembliesLoadedCorrectly.ToString() + "-" +
                                                        s_bIsManifestsConnectionValid.ToString() + ")");
            }

            // The checksum still covers the base title, so a change to it also makes this call
            // throw.
            uint calculatedProductInfoCRC32 = this.CalculateProductInfoCRC32(s_stLoadedSafetyProductName, s_stLoadedSafetyProductVersion, s_stLoadedBaseProductTitle);

            if (s_uiLoadedProductInfosCRC32 != calculatedProductInfoCRC32)
            {
                s_stSafetyConfigurationVerificationMessages += "- Stored Data (SafetyProductName, SafetyProductVersion, BaseProductTitle) corrupted in GetPartialVersionString! (" + s_uiLoadedProductInfosCRC32 + "." + calculatedProductInfoCRC32 + ")." + Environment.NewLine;
                s_bIsSafetyConfigurationValid = false;

                throw new InvalidInstallationException("Emergency! " + s_stElreviaConfigurationVerificationMessages + s_stSafetyConfigurationVerificationMessages + s_stCommandCustomizationsVerificationMessages + s_stSpecificAssembliesLoadedVerificationMessages + s_stManifestsConnectionMessages + " (" +
                                                        s_uiLoadedProductInfosCRC32.ToString() + "!=" +
                                                        calculatedProductInfoCRC32.ToString() + ")");
            }

            string stProdNameToUse = s_stLoadedSafetyProductName;
            if (null != stOverwriteSafetyProductName)
            {
                stProdNameToUse = stOverwriteSafetyProductName;
            }
            else
            {
                DoNothingButRespectCodingRules();
            }

            return stProdNameToUse + " V" + s_stLoadedSafetyProductVersion;
        }

        #endregion

        #region private fields

        /// <summary>
        /// Set by the first constructor that runs and never reset.
        /// </summary>
        private static SafetyVersionChecker s_myInstance = null;

        /// <summary>
        /// Buffer shared by the validation handler and both manifest checks; cleared before and
        /// after each validation.
        /// </summary>
        private static string s_stXmlValidationMessages = string.Empty;

        /// <summary>
        /// Each pass flag starts false and each message field starts as the unchecked-access text.
        /// A check clears its messages and sets its flag only when they end up empty.
        /// </summary>
        private static bool s_bIsElreviaConfigurationValid = false;
        private static string s_stElreviaConfigurationVerificationMessages = UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER;

        private static bool s_bIsSafetyConfigurationValid = false;
        private static string s_stSafetyConfigurationVerificationMessages = UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER;

        private static bool s_bAreCommandCustomizationsCorrect = false;
        private static string s_stCommandCustomizationsVerificationMessages = UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER;

        private static bool s_bAreSpecificAssembliesLoadedCorrectly = false;
        private static string s_stSpecificAssembliesLoadedVerificationMessages = UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER;

        private static bool s_bIsManifestsConnectionValid = false;
        private static string s_stManifestsConnectionMessages = UNCHECKED_ACCESS_TO_SAFETYVERSIONCHECKER;

        /// <summary>
        /// Guards FinishChecks so the command check runs at most once.
        /// </summary>
        private static bool s_bLateChecksDone = false;

        /// <summary>
        /// Placeholders until the checks load the real values; the version strings and the
        /// product-info checksum are built from them.
        /// </summary>
        private static string s_stLoadedSafetyProductName = "--UNKNOWN SAFETYPRODUCT--";
        private static string s_stLoadedSafetyProductVersion = "0.0.0";
        private static string s_stLoadedBaseProductTitle = "--UNKNOWN BASEPRODUCT--";

        /// <summary>
        /// Reference checksum of the three loaded strings. The getters compare against it only
        /// after every check has passed, and by then CheckPlugIns has stored it.
        /// </summary>
        private static uint s_uiLoadedProductInfosCRC32 = 0;
        /// <summary>
        /// Calculated signatures, kept for the error messages; each is computed from the manifest
        /// content, not read from it.
        /// </summary>
        private static uint s_uiCalculatedManifestElreviaCRC32 = 0;
        private static uint s_uiCalculatedManifestRequirementsCRC32 = 0;
        private static uint s_uiCalculatedManifestDependenciesCRC32 = 0;

        /// <summary>
        /// Taken from ComponentManager.Singleton and its active profile by the first constructor;
        /// null until then.
        /// </summary>
        private static ComponentManager s_componentMgr = null;
        private static Profile s_activeProfile = null;

        /// <summary>
        /// The initial values follow static initializer order and give \none.safety.manifest and
        /// \none.manifest. The constructor replaces all six before any check runs.
        /// </summary>
        private static string s_stManifestFolder = string.Empty;
        private static string s_stProfileName = "none";
        private static string s_stManifestFile = s_stProfileName + ".safety.manifest";
        private static string s_stManifestPath = s_stManifestFolder + @"\" + s_stManifestFile;
        private static string s_stBaseManifestFile = s_stProfileName + ".manifest";
        private static string s_stBaseManifestPath = s_stManifestFolder + @"\" + s_stBaseManifestFile;

        /// <summary>
        /// Approvals read from the manifests for the connection check: products listed in the
        /// safety manifest and safety versions listed in the base manifest.
        /// </summary>
        private static List<string> s_listReleasedForProducts = new List<string>();
        private static List<string> s_listReleasedForSafetyVersions = new List<string>();

        /// <summary>
        /// Filled by CheckDependencyRelocations and returned as they are by the getters; values are
        /// version, assembly name, title.
        /// </summary>
        private static Dictionary<Guid, string[]> s_dictMappedSourcePlugins = new Dictionary<Guid, string[]>();
        private static Dictionary<Guid, string[]> s_dictMappedDestinationPlugins = new Dictionary<Guid, string[]>();

        private static Dictionary<Guid, Guid> s_dictMappedTypeGuids = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Keeps type names unique across accepted type mappings, mapping each name to its plug-in
        /// Guid.
        /// </summary>
        private static Dictionary<string, Guid> s_dictMappedTypeNames = new Dictionary<string, Guid>();

        private static Dictionary<string, List<Guid>> s_dictMappedInterfaces = new Dictionary<string, List<Guid>>();

        #endregion
    }
}
