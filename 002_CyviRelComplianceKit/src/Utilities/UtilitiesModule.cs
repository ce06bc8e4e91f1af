using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Core;
using CyviRel.VAF.Configuration.Domain.Dashboards;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.MetadataCache;
using CyviRelAPI;
using CyviRel.ComplianceKit.Resources;

using CyviRel.VAF.Common;
using CyviRel.VAF.MultiserverMode;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using static CyviRel.VAF.Configuration.Domain.ClientDirective;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CyviRel.ComplianceKit.Utilities
{
    /// <summary>
    /// Vault module that maintains the integer file version property, assigns unique ID sequence
    /// values and provides revert helpers. It also hosts the dashboard panels and extension methods
    /// for the public link sharing and client data protection settings.
    /// </summary>
    public class UtilitiesModule
        : CKBasicModule
    {
        /// <summary>
        /// The identifier is static, so all instances share it. LoadConfiguration assigns it only
        /// when the file version option is enabled, and ValidateConfiguration checks it against the
        /// vault through typeof(FileVersion).
        /// </summary>
        protected static class FileVersion
        {
            [MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeInteger })]
            public static MFIdentifier Property;
        }

        private const string ExtMethodUpdatePublicLinkSharingSettings = "Utilities.UpdatePublicLinkSharingSettings";
        private const string ExtMethodUpdateDataProtectionSettings = "Utilities.UpdateDataProtectionSettings";
        private const string CmdIdEnableSharing = "AllowSharing";
        private const string CmdIdDisableSharing = "DisableSharing";
        private const string CmdIdEnableSharingLatest = "AllowSharingLatest";
        private const string CmdIdDisableSharingLatest = "DisableSharingLatest";
        private const string CmdIdEnableDataProtection = "AllowDataProtection";
        private const string CmdIdDisableDataProtection = "DisableDataProtection";
        private const string HtmlElemIdLinkSharingStatus = "public-link-sharing-status";
        private const string HtmlElemIdDataProtectionStatus = "data-protection-status";
        private const string UrlUserGuidePublicLinkSharing = "https://www.m-files.com/user-guide/latest/eng/share_public_link.html";

        private const int MaxNvsKeyLength = 100;

        /// <summary>
        /// Convenience accessor for the new configuration.
        /// </summary>
        public UtilitiesConfiguration Config => (UtilitiesConfiguration)this.Configuration;

        /// <summary>
        /// Returns the <see cref="Type"/> of the configuration object associated with this extension.
        /// </summary>
        /// <returns></returns>
        public override Type GetConfigType() =>
            typeof(UtilitiesConfiguration);

        /// <summary>
        /// Returns the methods carrying attribute T that stay active for the current configuration.
        /// When unused is true it returns the methods that were filtered out instead. Public and
        /// non-public instance methods are scanned, and inherited attribute declarations count.
        /// </summary>
        public override IEnumerable<MethodInfo> GetMethodsByAttribute<T>(bool unused = false)
        {
            List<MethodInfo> applicableMethods = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(m => m.IsDefined(typeof(T), true)).ToList();
            List<MethodInfo> unusedMethods = new List<MethodInfo>();

            // Iterates backwards so that RemoveAt(i) only shifts entries that have already been
            // visited.
            for (int i = applicableMethods.Count - 1; i >= 0; i--)
            {
                MethodInfo method = applicableMethods[i];

                // With no configuration or a disabled one, every method is dropped. The only
                // exception is the two settings extension methods, which are kept when T is the
                // extension method attribute.
                if (Configuration == null || !Configuration.Enabled)
                {
                    // only the CKUC can update the public link settings in the Dashboard and in the Custom commands of the Admmin UI
                    // - the extended method can be invoked from anywhere - and if CKUC is not available the extended method will still work properly
                    // - otherwise the extended method would result in an error
                    if (typeof(T) == typeof(VaultExtensionMethodAttribute))
                    {
                        // The filter string is compared with the same constants that
                        // GetAllowedExtensionMethods and the domain commands use, so all of them
                        // must stay equal.
                        VaultExtensionMethodAttribute attribute = method.GetCustomAttribute<VaultExtensionMethodAttribute>();
                        if (attribute != null &&
                            (attribute.Filter == ExtMethodUpdatePublicLinkSharingSettings || attribute.Filter == ExtMethodUpdateDataProtectionSettings))
                            continue;
                    }

                    // remove all the methods if module is disabled
                    applicableMethods.RemoveAt(i);
                    unusedMethods.Add(method);
                }
                else if (Config.FileVersionOptions == null || !Config.FileVersionOptions.Enabled)
                {
                    // keep all the methods if the module is enabled (the FileVersion option is not a mandatory option within the configuration)
                    // but remove the FileVersionProperty event handler if this option is disabled
                    if (method.Name.Contains("FileVersionProperty"))
                    {
                        applicableMethods.RemoveAt(i);
                        unusedMethods.Add(method);
                    }
                }
            }

            // The result covers only one of the two lists. Both lists are built on every call.
            return unused ? unusedMethods : applicableMethods;
        }

        /// <summary>
        /// Script entry point. When the script passes a vault, it is wrapped with a metadata
        /// structure cache before the update runs. The cache uses the core module's option flags
        /// when the module manager is a QMSCore, and the default flags otherwise.
        /// </summary>
        public void UpdateFileVersionPropertyFromScript(dynamic environment)
        {
            EventHandlerEnvironment env = ScriptEnvironment.GetEventHandlerEnvironment((ScriptEnvironment)environment);
            if (environment.Vault != null)
            {
                Vault vault = MFUtils.ConvertToLocalVault(environment.Vault, false);
                MetadataStructureCache.OptionFlags optionFlags = MetadataStructureCache.OptionFlags.Default;
                QMSCore qmsCore = ModuleManager as QMSCore;
                if (qmsCore != null)
                    optionFlags = qmsCore.GetMetadataStructureCacheOptionFlags;
                var metaCache = MetadataStructureCache.GetVaultCache(vault, false, optionFlags);
                environment.Vault = MetadataCacheVault.Wrap(environment.Vault, metaCache);
            }
            UpdateFileVersionProperty(env);
        }

        /// <summary>
        /// Handles the updating of the 'File Version' property.
        /// </summary>
        /// <param name="environment">The event handler environment.</param>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, Priority = int.MinValue)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Priority = int.MinValue)]
        public void UpdateFileVersionProperty(EventHandlerEnvironment environment) =>
            this.UpdateFileVersionProperty(environment.Vault, environment.CurrentUserID, environment.ObjVer);

        /// <summary>
        /// Recomputes the file version of objVer and writes it only when the value changes or the
        /// property is empty. It does nothing when the option is disabled or the object fails the
        /// configured filters. It also does nothing when the object has no file version property at
        /// all.
        /// </summary>
        public void UpdateFileVersionProperty(Vault vault, int userId, ObjVer objVer)
        {
            if (this.Config.FileVersionOptions == null || !this.Config.FileVersionOptions.Enabled)
                return;

            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (objVer == null)
                throw new ArgumentNullException(nameof(ObjVer));

            ObjVerEx objVerEx = new ObjVerEx(vault, objVer);
            if (!PassesFilters(objVerEx)) // must pass the top level conditions
                return;

            var @prop = objVerEx.GetProperty(FileVersion.Property);
            if (@prop != null)
            {
                // -1 marks "unknown". That covers no previous version, a previous version without
                // the property, or an empty value.
                PropertyValue previousPropertyValue = objVerEx.PreviousVersion != null ? objVerEx.PreviousVersion.GetProperty(FileVersion.Property) : null;
                int previousFileVersion = -1;
                if (previousPropertyValue != null && !previousPropertyValue.Value.IsNULL() && !previousPropertyValue.Value.IsUninitialized())
                    previousFileVersion = Convert.ToInt32(previousPropertyValue.Value.Value);

                int actualFileVersion = -1;
                if (!prop.Value.IsNULL() && !prop.Value.IsUninitialized())
                {
                    actualFileVersion = Convert.ToInt32(prop.Value.Value);
                }
                else
                {
                    // An empty current value takes over the previous value. If there is none, it
                    // falls back to the file version of the previous single file, or to 1.
                    if (previousFileVersion != -1)
                        // add (e.g. from a upload file script call in workflow)
                        actualFileVersion = previousFileVersion;
                    else
                        // fix for multi-file objects with previous version recorded but corresponding property missing
                        actualFileVersion = ResolveInitialFileVersion(objVerEx);
                }

                // Starts from the larger of the previous and current values. Example: previous 3,
                // current 3, file changed gives 4 after the increment below.
                int newFileVersion = Math.Max(previousFileVersion, actualFileVersion);
                bool bHasObjectFileChanged = HasObjectFileChanged(objVerEx);
                // If the server may write metadata into this file type, the metadata is updated in
                // the file first. The change check is then repeated, because that update can
                // itself change the file.
                if (!bHasObjectFileChanged && IsFileMetadataUpdateEnabled(objVerEx))
                {
                    vault.ObjectFileOperations.UpdateMetadataInFile(objVerEx.ObjVer);
                    bHasObjectFileChanged = HasObjectFileChanged(objVerEx);
                }

                if (bHasObjectFileChanged)
                    newFileVersion++;
                // An explicitly raised value wins over the increment. Example: previous 3 and
                // current 4 with a changed file gives 5 first, then 4 here.
                if (previousFileVersion != -1 && actualFileVersion > previousFileVersion) // add (e.g. on multi-file object from a upload file script call)
                    newFileVersion = actualFileVersion;
                // The first object version always gets file version 1, whatever was computed
                // above.
                if (objVer.Version == 1)
                    newFileVersion = 1;
                if (newFileVersion != actualFileVersion || prop.Value.IsNULL() || prop.Value.IsUninitialized())
                {
                    prop.Value.SetValue(MFDataType.MFDatatypeInteger, newFileVersion);
                    PropertyValues propValues = objVerEx.Properties;
                    // The class entry is taken out of the property set before the whole set is
                    // written back in one call.
                    if (propValues.IndexOf((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass) != -1)
                        propValues.RemoveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
                    vault.ObjectPropertyOperations.SetProperties(objVer, propValues);
                    objVerEx.SetModifiedBy(userId);
                }
            }
        }

        /// <summary>
        /// With no filters every object passes. Otherwise at least one filter must match. Within a
        /// filter, an empty ObjType or Class matches anything, so a filter with both empty matches
        /// every object. The caller must ensure that FileVersionOptions is not null.
        /// </summary>
        private bool PassesFilters(ObjVerEx objVerEx)
        {
            if (Config.FileVersionOptions.Filters == null || !Config.FileVersionOptions.Filters.Any())
                return true;// no filters -> all pass

            return Config.FileVersionOptions.Filters.Any(filter => 
                (filter.ObjType == null || filter.ObjType.IsEmpty || objVerEx.Type.Equals((int)filter.ObjType.Resolve(objVerEx.Vault, typeof(ObjType), false))) &&
                (filter.Class == null || filter.Class.IsEmpty || objVerEx.Class.Equals((int)filter.Class.Resolve(objVerEx.Vault, typeof(ObjectClass), false))));
        }

        /// <summary>
        /// Checks the 'File Version' property on checkiens and after a save in metadata card.
        /// If we are checking in a new version, check that the new value is one greater than the current value.
        /// </summary>
        /// <param name="env"></param>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckIn)] // there should not be user triggered modifications on the file version property -> raise the validity check (to ensure only the M-Files introduced file version property is set)
        public void CheckFileVersionProperty(EventHandlerEnvironment env)
        {
            // FileVersionOptions is read without a null check. This handler stays registered only
            // when the options exist and are enabled (see GetMethodsByAttribute).
            if (!this.Config.FileVersionOptions.Enabled)
                return;

            if (!PassesFilters(env.ObjVerEx)) // must pass the top level conditions
                return;

            var prop = env.ObjVerEx.GetProperty(FileVersion.Property);
            if (prop != null)
            {
                // Rules enforced: the value must be set. Against a previous value, it must be old
                // + 1 when the file changed and old otherwise. Example: old 3 with a changed file
                // requires 4.
                bool bThrowException = false;
                if (prop.Value.IsNULL() || prop.Value.IsUninitialized())
                {
                    bThrowException = true;
                }
                else if (env.ObjVerEx.PreviousVersion != null)
                {
                    bool bHasObjectFileChanged = HasObjectFileChanged(env.ObjVerEx);
                    PropertyValue previousPropertyValue = env.ObjVerEx.PreviousVersion.GetProperty(FileVersion.Property);
                    if (previousPropertyValue != null && !previousPropertyValue.Value.IsNULL() && !previousPropertyValue.Value.IsUninitialized())
                    {
                        int newFileVersion = Convert.ToInt32(prop.Value.Value);
                        int oldFileVersion = Convert.ToInt32(previousPropertyValue.Value.Value);
                        if ((bHasObjectFileChanged && newFileVersion != oldFileVersion + 1) || (!bHasObjectFileChanged && newFileVersion != oldFileVersion))
                            bThrowException = true;
                    }
                    else  // fix for multi-file objects with previous version recorded but corresponding property missing
                    {
                        // When the previous version has no value, the base is the previous single
                        // file's file version, or 1. That base plus 1 is expected when the file
                        // changed.
                        int initialFileVersion = ResolveInitialFileVersion(env.ObjVerEx);
                        int expectedFileVersion = bHasObjectFileChanged ? initialFileVersion + 1 : initialFileVersion;
                        if (Convert.ToInt32(prop.Value.Value) != expectedFileVersion)
                            bThrowException = true;
                    }
                }
                else if (Convert.ToInt32(prop.Value.Value) != ResolveInitialFileVersion(env.ObjVerEx))
                {
                    bThrowException = true;
                }

                if (bThrowException)
                {
                    // The error message names the property by its definition name, not by its
                    // alias.
                    var pVersion = env.Vault.PropertyDefOperations.GetPropertyDef((int)FileVersion.Property);
                    throw new ApplicationException(string.Format(TextResources.UtilitiesFileVersionException, pVersion.Name, env.ObjVerEx));
                }
            }
        }

        /// <summary>
        /// Adds one to an integer property given by alias and returns 0. An empty value counts as
        /// 0, so it becomes 1. An unknown alias and a non-integer property always throw. Only a
        /// failed read of the property follows throwOnError and returns -1.
        /// </summary>
        public int IncrementProperty(Vault vault, int userId, ObjVer objVer, string propertyAlias, bool throwOnError)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (objVer == null)
                throw new ArgumentNullException(nameof(ObjVer));

            if (propertyAlias == null)
                throw new ArgumentNullException(nameof(propertyAlias));

            int propDef = vault.PropertyDefOperations.GetPropertyDefIDByAlias(propertyAlias);
            if (propDef == -1)
                throw new ArgumentException(string.Format(TextResources.UtilitiesIncrementPropertyUnknown, propertyAlias), nameof(propertyAlias));

            PropertyValue prop;
            try
            {
                prop = vault.ObjectPropertyOperations.GetProperty(objVer, propDef);
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw new ArgumentException(string.Format(TextResources.UtilitiesIncrementPropertyNotFound, 
                        propertyAlias, objVer.ToString(true)), ex);
                
                return -1;
            }

            if (prop.Value.DataType != MFDataType.MFDatatypeInteger)
                throw new ArgumentException(string.Format(TextResources.UtilitiesIncrementPropertyNotInteger, 
                    propertyAlias));

            int currentValue = 0;
            if (!prop.Value.IsNULL() && !prop.Value.IsUninitialized())
            {
                currentValue = Convert.ToInt32(prop.Value.Value);
            }
            ObjVerEx objVerEx = new ObjVerEx(vault, objVer);
            // Pre-increment: the stored value is the old value plus one.
            prop.Value.SetValue(MFDataType.MFDatatypeInteger, ++currentValue);
            vault.ObjectPropertyOperations.SetProperty(objVer, prop);

            objVerEx.SetModifiedBy(userId);

            return 0;
        }

        /// <summary>
        /// Copies the file of the newest earlier version that was in the given state onto the
        /// current single file, including its title and extension. Returns 0 on success, -2 when
        /// the object is not single-file and -1 when no earlier version was in the state. The last
        /// two throw instead when throwOnError is set.
        /// </summary>
        public int RevertToFileFromState(Vault vault, int userId, ObjVer objVer, string stateAlias, bool throwOnError)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (objVer == null)
                throw new ArgumentNullException(nameof(ObjVer));

            if (stateAlias == null)
                throw new ArgumentNullException(nameof(stateAlias));

            int state = vault.WorkflowOperations.GetWorkflowStateIDByAlias(stateAlias);
            if (state == -1)
                throw new ArgumentException(
                    string.Format(TextResources.UtilitiesRevertFileStateUnknown,
                        stateAlias), nameof(stateAlias));

            ObjVerEx toRevert = new ObjVerEx(vault, objVer);
            if (!toRevert.Info.SingleFile)
            {
                if (throwOnError)
                    throw
                        new ArgumentException(
                            string.Format(
                                TextResources.UtilitiesRevertFileNotSingleFile,
                                objVer.ToString(true)));

                return -2;
            }

            // The walk starts at the previous version, so the current version never qualifies even
            // if it is already in the state.
            while ((toRevert = toRevert.PreviousVersion) != null)
            {
                if (toRevert.State == state)
                {
                    ObjectFiles objectFiles = vault.ObjectFileOperations.GetFiles(toRevert.ObjVer);
                    // A found version without exactly one file always throws, whatever
                    // throwOnError says.
                    if (objectFiles.Count != 1)
                    {
                        throw new ArgumentException(
                            string.Format(
                                TextResources.UtilitiesRevertFileNoEditableFile,
                                stateAlias,
                                objVer.ToString(true)));
                    }

                    SourceObjectFiles sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(vault, objectFiles);
                    try
                    {
                        // Index 1 is the first entry, because these collections are 1-based. The
                        // current object is known to be single-file at this point.
                        ObjectFiles editableFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVer);
                        vault.ObjectFileOperations.UploadFile(editableFiles[1].ID, editableFiles[1].Version,
                            sourceFiles[1].SourceFilePath);
                        vault.ObjectFileOperations.RenameFile(objVer, editableFiles[1].FileVer, objectFiles[1].Title,
                            objectFiles[1].Extension, true);
                    }
                    finally
                    {
                        // The temporary source files are deleted even when the upload or rename
                        // fails.
                        MFFileHelper.DeleteSourceFiles(sourceFiles);
                    }

                    (new ObjVerEx(vault, objVer)).SetModifiedBy(userId);
                    return 0;
                }
            }

            if (throwOnError)
                throw
                    new ApplicationException(
                        string.Format(
                            TextResources.UtilitiesRevertFileStateNotFound,
                            stateAlias,
                            objVer.ToString(true)));

            return -1;
        }

        /// <summary>
        /// Each state is turned into an identifier through its ToString() value.
        /// </summary>
        public int RevertToFilesFromStates(Vault vault, int userId, ObjVer objVer, IEnumerable<object> states,
            bool throwOnError, bool revertSFProperty) =>
            this.RevertToFilesFromStatesEx(
                vault: vault,
                userId: userId,
                objVerEx: new ObjVerEx(vault, objVer),
                states: states.Select(ext => new MFIdentifier(ext.ToString())).ToList(),
                throwOnError: throwOnError,
                revertSFProperty: revertSFProperty);

        /// <summary>
        /// Makes the current files mirror those of the newest earlier version whose state is in
        /// states. Files sharing an ID are overwritten and renamed, current files absent there are
        /// removed, and files missing in the current version are added. Returns 0 on success, -1
        /// when no such version exists and -3 on a single/multi-file conflict.
        /// </summary>
        public int RevertToFilesFromStatesEx(Vault vault, int userId, ObjVerEx objVerEx, List<MFIdentifier> states,
            bool throwOnError, bool revertSFProperty = false)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            if (objVerEx == null)
                throw new ArgumentNullException(nameof(ObjVerEx));

            // An empty list is rejected with the same exception as null.
            if (states.IsNullOrEmpty())
                throw new ArgumentNullException(nameof(states));

            // Every state must resolve before any file is touched, so an unknown state leaves the
            // object unchanged.
            states.ForEach(s =>
            {
                if (!s.Resolve(vault, typeof(State), false).IsResolved)
                {
                    throw new ArgumentException(
                        string.Format(TextResources.UtilitiesRevertFileStateUnknown, s),
                        nameof(states));
                }
            });

            ObjVerEx editableObjVerEx = new ObjVerEx(vault, objVerEx.ObjVer);
            while ((editableObjVerEx = editableObjVerEx.PreviousVersion) != null)
            {
                // States are matched by ID, and the newest matching earlier version wins.
                if (states.FindIndex(s => s.ID == editableObjVerEx.State) >= 0)
                {
                    // single/multi related:
                    // - existing files in previous revision
                    //   revert to existing in current(!) revision if available
                    //   -> otherwise remove from current revision
                    // - files in current revision within editable revision missing as object file in previous revision
                    //   -> add to current revision
                    // - files in current revision are revertable (required for suprecession)
                    ObjectFiles previousRevisionFiles = vault.ObjectFileOperations.GetFiles(editableObjVerEx.ObjVer);
                    SourceObjectFiles sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(vault, previousRevisionFiles);

                    try
                    {
                        ObjectFiles currentRevisionFiles = vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer);

                        // special handling of internal single file revert
                        // - in this case the single file flag is maintained although the object itself is changed back to a multi file object as well
                        // - this operation indicates an internal and automatic revert relative to the ObjVerEx instance, which was triggered with the 'CmdProcessApprovalOnMultiFileObject' command
                        if (!editableObjVerEx.Info.SingleFile && objVerEx.Info.SingleFile)
                        {
                            if (revertSFProperty)
                            {
                                objVerEx.SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, editableObjVerEx.Info.SingleFile);
                            }
                            else if (previousRevisionFiles.Count > 1) // only allow for single file state reverts
                            {
                                if (throwOnError)
                                    throw new Exception(string.Format(TextResources.UtilitiesRevertFileSingleFileConflict, objVerEx.ToString(false)));

                                return -3;
                            }
                        }

                        // handle reverts of existing files
                        foreach (ObjectFile currentRevisionFile in currentRevisionFiles)
                        {
                            bool bFileStillExists = false;
                            // Counts down to 1 because the collections are 1-based. sourceFiles[i]
                            // must describe the same file as previousRevisionFiles[i], which holds
                            // because both come from the same collection.
                            for (int i = previousRevisionFiles.Count; i > 0; i--)
                            {
                                if (previousRevisionFiles[i].ID == currentRevisionFile.ID)
                                {
                                    vault.ObjectFileOperations.UploadFile(currentRevisionFile.ID,
                                        currentRevisionFile.Version,
                                        sourceFiles[i].SourceFilePath);

                                    vault.ObjectFileOperations.RenameFile(objVerEx.ObjVer,
                                        currentRevisionFile.FileVer,
                                        sourceFiles[i].Title,
                                        sourceFiles[i].Extension,
                                        true);

                                    bFileStillExists = true;
                                    break;
                                }
                            }

                            if (!bFileStillExists)
                            {
                                // Current files that have no counterpart in the found version are
                                // removed.
                                vault.ObjectFileOperations.RemoveFile(objVerEx.ObjVer, currentRevisionFile.FileVer);
                            }
                        }

                        // handle non-existing files (missing in current version)
                        for (int i = previousRevisionFiles.Count; i > 0; i--)
                        {
                            bool bFileForPrevRevisionExists = false;
                            for (int j = currentRevisionFiles.Count; j > 0; j--)
                            {
                                if (currentRevisionFiles[j].ID == previousRevisionFiles[i].ID)
                                {
                                    bFileForPrevRevisionExists = true;
                                    break;
                                }
                            }

                            if (!bFileForPrevRevisionExists)
                            {
                                vault.ObjectFileOperations.AddFile(objVerEx.ObjVer,
                                    sourceFiles[i].Title,
                                    sourceFiles[i].Extension,
                                    sourceFiles[i].SourceFilePath);
                            }
                        }
                    }
                    finally
                    {
                        MFFileHelper.DeleteSourceFiles(sourceFiles);
                    }

                    // The opposite transition restores the single-file flag. That happens only
                    // after the file sync, when the object holds just the found version's files.
                    if (revertSFProperty && editableObjVerEx.Info.SingleFile && !objVerEx.Info.SingleFile)
                    {
                        // re-apply single file flag - since single/multi transition is handled by metadata card only
                        // - no other operation of the object relies on the object state itself, so it could be flipped back here without any problem
                        objVerEx.SaveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean,
                            editableObjVerEx.Info.SingleFile);
                    }

                    objVerEx.SetModifiedBy(userId);
                    return 0;
                }
            }

            if (throwOnError)
                throw new Exception(
                    string.Format(TextResources.UtilitiesRevertFilePreviousStateNotFound, objVerEx.ToString(false)));

            return -1;
        }

        /// <summary>
        /// Reverts to the newest single-file version whose file extension is not pdf. The extension
        /// match ignores case.
        /// </summary>
        public int RevertToLatestNonPdfFile(Vault vault,
            int userId,
            ObjVer objVer,
            bool throwOnError) =>
            this.RevertToLatestFileExtImpl(userId, new ObjVerEx(vault, objVer), new List<string> { "pdf" }, false, throwOnError);

        public int RevertToLatestFileWithoutExt(Vault vault, int userId, ObjVer objVer, object[] extensions, bool throwOnError) =>
            this.RevertToLatestFileExtImpl(userId, new ObjVerEx(vault, objVer), extensions, false, throwOnError);

        public int RevertToLatestFileWithExt(Vault vault, int userId, ObjVer objVer, object[] extensions, bool throwOnError) =>
            this.RevertToLatestFileExtImpl(userId, new ObjVerEx(vault, objVer), extensions, true, throwOnError);

        /// <summary>
        /// Returns the newest version, starting with objVerEx itself, that has exactly one file
        /// whose extension is in extensions exactly when isOneOfGivenExtensions is true. Returns
        /// null for a multi-file object or when nothing qualifies. With an empty list and
        /// isOneOfGivenExtensions false, the first single-file version qualifies.
        /// </summary>
        public static ObjVerEx IdentifyLatestVersionWithFileExtension(ObjVerEx objVerEx,
            IEnumerable<string> extensions,
            bool isOneOfGivenExtensions)
        {
            if (objVerEx == null)
                throw new ArgumentNullException(nameof(objVerEx));

            if (!objVerEx.Info.SingleFile)
                return null;

            ObjVerEx objectVersion;
            for (objectVersion = objVerEx; objectVersion != null; objectVersion = objectVersion.PreviousVersion)
            {
                ObjectFiles objectFiles = objVerEx.Vault.ObjectFileOperations.GetFiles(objectVersion.ObjVer);
                if (objectFiles.Count == 1 &&
                    extensions.Any(ext => ext.Equals(objectFiles[1].Extension, StringComparison.OrdinalIgnoreCase)) == isOneOfGivenExtensions)
                    return objectVersion;
            }

            return null;
        }

        /// <summary>
        /// Return codes: 0 when the file was reverted or the current version already qualifies, -2
        /// when the object is not single-file, and -1 when no version qualifies. With throwOnError
        /// the last two throw instead.
        /// </summary>
        private int RevertToLatestFileExtImpl(int userId,
            ObjVerEx objVerEx,
            IEnumerable<object> extensions,
            bool isOneOfGivenExtensions,
            bool throwOnError)
        {
            if (objVerEx == null)
                throw new ArgumentNullException("objVer");

            if (extensions == null)
                throw new ArgumentNullException(nameof(extensions));

            IEnumerable<string> source = extensions.Select(ext => ext.ToString());
            ObjVerEx objVerExOfActualFile = IdentifyLatestVersionWithFileExtension(objVerEx, source, isOneOfGivenExtensions);
            if (objVerExOfActualFile == null)
            {
                if (!objVerEx.Info.SingleFile)
                {
                    if (throwOnError)
                        throw new ArgumentException(string.Format(TextResources.UtilitiesRevertFileNotSingleFile, objVerEx.ToString(false)));

                    return -2;
                }

                if (throwOnError)
                    throw new ApplicationException(string.Format(TextResources.UtilitiesRevertFileHistoryNotFound, objVerEx.ToString(false)));

                return -1;
            }

            // The search starts with objVerEx itself, so a qualifying current version returns here
            // without any file change.
            if (objVerEx.Equals(objVerExOfActualFile))
                return 0;

            ObjectFiles objectFiles = objVerEx.Vault.ObjectFileOperations.GetFiles(objVerExOfActualFile.ObjVer);
            SourceObjectFiles sourceFiles = MFFileHelper.ObjectFilesToSourceFiles(objVerEx.Vault, objectFiles);
            try
            {
                ObjectFiles editableFiles = objVerEx.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer);
                objVerEx.Vault.ObjectFileOperations.UploadFile(editableFiles[1].ID, editableFiles[1].Version, sourceFiles[1].SourceFilePath);
                objVerEx.Vault.ObjectFileOperations.RenameFile(objVerEx.ObjVer, editableFiles[1].FileVer, objectFiles[1].Title, objectFiles[1].Extension, true);
            }
            finally
            {
                MFFileHelper.DeleteSourceFiles(sourceFiles);
            }

            objVerEx.SetModifiedBy(userId);
            return 0;
        }

        /// <summary>
        /// Two passes over the sequences. First, objects that already received a value are checked
        /// against the rules the value was based on. Then missing values are assigned or copied
        /// ones cleared, and everything is saved once at the end.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Priority = -12)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, Priority = -12)]
        public void AutoGenerateSequence(EventHandlerEnvironment env)
        {
            bool bRequiresSave = false;
            ObjVerEx targetObjectVerEx = env.ObjVerEx;

            ObjVerEx previousVersionObjectVerEx = targetObjectVerEx.PreviousVersion;
            if (previousVersionObjectVerEx != null)
            {
                // make sure sequence id is only retained if all fields match
                // otherwise the UID would identify different sequences which would result in unpredicatable behaviour
                foreach (UniqueIDSequence sequenceDef in Config.Sequences)
                {
                    // check if necessary - key already exists in metadata?
                    PropertyValue previousPropertyValue = previousVersionObjectVerEx.GetProperty(sequenceDef.SequenceValueProperty);
                    // Only sequences that already hold a value on the previous version are
                    // enforced.
                    if (previousPropertyValue != null && previousPropertyValue.Value != null && !previousPropertyValue.Value.IsNULL())
                    {
                        // match conditions to identify the correct reference sequence
                        // and ensure the condition, that the sequenced fields must not change anymore after sequence generation
                        // requirement for this test:
                        // - the previous object state is given
                        if (sequenceDef.FilterConditions == null || sequenceDef.FilterConditions.Count <= 0 ||
                            sequenceDef.FilterConditions.IsMatch(previousVersionObjectVerEx, true, env.CurrentUserID))
                        {
                            // check the enforcement rules 
                            // - to avoid any changes after matching the condition for the first time, sequenced fields will be conditioned further now
                            //   and all modifications not matching the conditions anymore will fail
                            if (sequenceDef.EnforceFilterConditions && sequenceDef.FilterConditions != null && sequenceDef.FilterConditions.Count > 0 && !sequenceDef.FilterConditions.IsMatch(targetObjectVerEx, true, env.CurrentUserID))
                            {
                                throw new Exception(string.Format(TextResources.UtilitiesErrorFilterConditionsDontMatch, sequenceDef.SequenceIdentifier, targetObjectVerEx.ToString(false)));
                            }

                            // handle violations of the enforcement rules for the sequenced fields
                            if (!sequenceDef.AllowSequencingPropertiesChange)
                            {
                                // When sequencing properties may not change, the first differing
                                // property comes back through matchingPropertyDef and is named in
                                // the error. The check applies only when the previous version
                                // passes CheckMatchingProperties.
                                MFIdentifier matchingPropertyDef;
                                if (sequenceDef.CheckMatchingProperties(previousVersionObjectVerEx) &&
                                    !sequenceDef.VerifyMatchingPropertiesValueMatch(targetObjectVerEx,
                                        previousVersionObjectVerEx, out matchingPropertyDef))
                                {
                                    var propDef = env.Vault.PropertyDefOperations.GetPropertyDef(matchingPropertyDef.ID);
                                    string propName = propDef.Name;
                                    throw new Exception(string.Format(TextResources.UtilitiesErrorSequencingPropertiesChanged, propName, sequenceDef.SequenceIdentifier, targetObjectVerEx.ToString(false)));
                                }
                            }
                        }
                    }
                }
            }

            foreach (UniqueIDSequence sequenceDef in Config.Sequences)
            {
                // if value exists, retain it - except we have a copy operation! -> otherwise deletion filter conditions would not work anymore once a sequence value has been asigned
                PropertyValue propertyValue = targetObjectVerEx.GetProperty(sequenceDef.SequenceValueProperty);
                // On object creation an existing value is treated as copied and is cleared. A new
                // value is assigned only on check-in changes, so an object created with a copied
                // value stays without one until a later check-in.
                if (propertyValue == null || propertyValue.Value == null || propertyValue.Value.IsNULL() || env.EventType == MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize) // copy operations overwrite the value
                {
                    // match conditions to ensure that the right sequence def is taken
                    if (sequenceDef.FilterConditions == null || sequenceDef.FilterConditions.Count <= 0 ||
                        sequenceDef.FilterConditions.IsMatch(targetObjectVerEx, true, env.CurrentUserID))
                    {
                        // avoid sequencing of templates unless the 'Is template' property is part of the filter conditions
                        if (targetObjectVerEx.IsTemplate)
                        {
                            bool bTemplateInstancesEnableSequencing = false;
                            if (sequenceDef.FilterConditions != null)
                            foreach (SearchConditionJA condition in sequenceDef.FilterConditions)
                            {
                                if (condition.Expression.PropertyDef?.ID == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate)
                                {
                                    bTemplateInstancesEnableSequencing = true;
                                    break;
                                }
                            }
                            if (!bTemplateInstancesEnableSequencing)
                                continue;
                        }

                        // clear previous sequence value on object creation (copy operations)
                        if (env.EventType == MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize && propertyValue != null)
                        {
                            var propDef = env.Vault.PropertyDefOperations.GetPropertyDef((int)sequenceDef.SequenceValueProperty);
                            targetObjectVerEx.SetProperty(sequenceDef.SequenceValueProperty, propDef.DataType, null);
                            propertyValue = null;
                            bRequiresSave = true;
                        }

                        // Assignment requires the check-in event, a target accepted by
                        // CheckMatchingProperties and, if GenerateSeqConditions are set, a match
                        // on them.
                        if (env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize && sequenceDef.CheckMatchingProperties(targetObjectVerEx)) // checkin
                        {
                            // do not assign sequence value, if a condition is defined and it does not match
                            if (sequenceDef.GenerateSeqConditions.IsNullOrEmpty() || 
                                sequenceDef.GenerateSeqConditions.IsMatch(targetObjectVerEx, true, env.CurrentUserID))
                            {
                                string nextId = sequenceDef.GetNextID(targetObjectVerEx);

                                var propDef = env.Vault.PropertyDefOperations.GetPropertyDef((int)sequenceDef.SequenceValueProperty);
                                targetObjectVerEx.SetProperty(sequenceDef.SequenceValueProperty, propDef.DataType, nextId);
                                bRequiresSave = true;
                            }
                        }
                    }
                }
            }

            // One save covers all sequences. SaveProperties is used because the value property
            // must be calculated with VBScript (see ValidateConfiguration), and those properties
            // cannot be written with SetProperty.
            if (bRequiresSave)
            {
                targetObjectVerEx.SaveProperties();
                targetObjectVerEx.SetModifiedBy(env.CurrentUserID);
            }
        }

        /// <summary>
        /// Returns the union of PropertyDefs of all sequences whose filter matches and whose
        /// CheckMatchingProperties accepts the object. Duplicates are dropped, and the order is not
        /// defined.
        /// </summary>
        public List<MFIdentifier> GetSequenceProperties(ObjVerEx targetObject, int userID)
        {
            HashSet<MFIdentifier> sequencingProperties = new HashSet<MFIdentifier>();
            foreach (UniqueIDSequence sequenceDef in Config.Sequences)
            {
                // match conditions to identify the correct reference sequence
                if (sequenceDef.FilterConditions == null || sequenceDef.FilterConditions.Count <= 0 ||
                    sequenceDef.FilterConditions.IsMatch(targetObject, true, userID))
                {
                    // we do not care about the values with this method in fact we only want to identify sequencing properties
                    if (sequenceDef.CheckMatchingProperties(targetObject))
                    {
                        foreach (var propDef in sequenceDef.PropertyDefs)
                        {
                            sequencingProperties.Add(propDef);
                        }
                    }
                }
            }

            return sequencingProperties.ToList();
        }

        /// <summary>
        /// Invoked to update the public link sharing settings from a Dashboard of the Client Configuration Utility.
        /// </summary>
        /// <remarks>
        /// Note: This method is invoked as a Vault Extsnion Method, so that the actual updates are performed with vault admin permissions.
        ///       (This way the CKUC admin user does not need to be a member of the Vault Admin group).
        /// </remarks>
        /// <param name="env">The event handler only environment which was created for handling the Vault Extension Method call and which allows to perform the updates with the privileges of the vault admin.</param>
        /// <returns></returns>
        [VaultExtensionMethod("Utilities.UpdatePublicLinkSharingSettings", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string UpdatePublicLinkSharingSettings(EventHandlerEnvironment env)
        {
            // The command is read from the second input parameter, so at least two are required.
            if(env.InputParams.Count < 2)
            {
                throw new ArgumentException(TextResources.PublicLinkSharing_ExtMethodHelp);
            }

            // Throws before anything is resolved or changed when the settings cannot be managed in
            // this vault.
            if (!PublicLinkSettings.CanBeManaged(env.Vault))
            {
                throw new Exception(TextResources.PublicLinkSharing_CannotManageError);
            }

            PublicLinkSettings publicLinkSettings = PublicLinkSettings.Resolve(env.Vault);
            string command = env.InputParams[1];
            // Every case string must equal an ID produced by GetCustomCommands, or the dashboard
            // command ends in the unknown-command error.
            switch (command)
            {
                case CmdIdEnableSharing:
                    publicLinkSettings.AllowSharing = true;
                    break;
                case CmdIdDisableSharing:
                    publicLinkSettings.AllowSharing = false;
                    break;
                case CmdIdEnableSharingLatest:
                    publicLinkSettings.AllowSharingLatest = true;
                    break;
                case CmdIdDisableSharingLatest:
                    publicLinkSettings.AllowSharingLatest = false;
                    break;
                default:
                    throw new ArgumentException(string.Format(TextResources.PublicLinkSharing_ExtMethodError_UnknownCommand, command));
            }

            // After applying, the response replaces the panel whose element ID matches Target. The
            // panel builder uses the same constant for its ID, so both must stay in sync.
            PublicLinkSettings.Apply(env.Vault, publicLinkSettings);

            // After save response: contains the updated content of the public link sharing status dashboard panel (replacing the corresponding previous dashboard section)
            ConfigurationDomainCommandResponse cmdResponse = new ConfigurationDomainCommandResponse
            {
                Directives = new List<IClientDirective>
                    {
                        new UpdateDashboardContent
                        {
                            Content = DashboardHelper.ToXmlString(GetPublicLinkSharingStatusContent(publicLinkSettings), true),
                            Target = $"#{HtmlElemIdLinkSharingStatus}",
                            Mode = DashboardUpdateMode.Replace
                        }
                    }
            };

            return JsonConvert.SerializeObject(cmdResponse);
        }

        /// <summary>
        /// Builds the public link sharing panel. The "latest version" row is shown only while
        /// sharing itself is allowed. Null settings produce a single row with the cannot-manage
        /// message instead.
        /// </summary>
        private DashboardList GetPublicLinkSharingStatusContent(PublicLinkSettings linkSettings)
        {
            DashboardList statusList = new DashboardList
            {
                ID = HtmlElemIdLinkSharingStatus,
                Title = TextResources.PublicLinkSharing_DashboardPanelTitle
            };

            if (linkSettings != null)
            {
                // Status info for "Allow sharing"
                statusList.Items.Add(GetPublicLinkSharingStatusContent(
                    title: TextResources.PublicLinkSharing_SettingLabel_Allow,
                    description: TextResources.PublicLinkSharing_SettingDesc_Allow,
                    allowed: linkSettings.AllowSharing,
                    enableCmd: CmdIdEnableSharing,
                    disableCmd: CmdIdDisableSharing));

                // Status info for "Allow sharing latest version"
                if (linkSettings.AllowSharing)
                {
                    statusList.Items.Add(GetPublicLinkSharingStatusContent(
                        title: TextResources.PublicLinkSharing_SettingLabel_AllowLatest,
                        description: TextResources.PublicLinkSharing_SettingDesc_AllowLatest,
                        allowed: linkSettings.AllowSharingLatest,
                        enableCmd: CmdIdEnableSharingLatest,
                        disableCmd: CmdIdDisableSharingLatest));
                }
            }
            else
            {
                DashboardListItem listItem = new DashboardListItem
                {
                    InnerContent = new DashboardText(TextResources.PublicLinkSharing_CannotManageMessage)
                };
                statusList.Items.Add(listItem);
            }

            return statusList;
        }

        /// <summary>
        /// The row shows the current state and offers the command that flips it: disable when
        /// allowed, enable otherwise.
        /// </summary>
        private DashboardListItem GetPublicLinkSharingStatusContent(string title, string description, bool allowed, string enableCmd, string disableCmd)
        {
            string panelCmd = "";
            string cmdTitle;
            DomainStatusSummary statusInfo = new DomainStatusSummary();
            if (allowed)
            {
                // status and hint text
                statusInfo.Status = DomainStatus.Connected;
                statusInfo.Label = TextResources.PublicLinkSharing_Status_Enabled;
                panelCmd = disableCmd;
                cmdTitle = TextResources.PublicLinkSharing_CmdLable_Disable;
            }
            else
            {
                // status and hint text
                statusInfo.Status = DomainStatus.NotConfigured;
                statusInfo.Label = TextResources.PublicLinkSharing_Status_Disabled;
                panelCmd = enableCmd;
                cmdTitle = TextResources.PublicLinkSharing_CmdLabel_Enable;
            }

            DashboardListItem statusItem = new DashboardListItem
            {
                Title = title,
                StatusSummary = statusInfo
            };

            DashboardContentCollection statusContent = new DashboardContentCollection();
            statusItem.InnerContent = statusContent;

            statusContent.Add(new DashboardText(description));

            DashboardContentCollection domainCommandAndMore = statusContent;
            domainCommandAndMore.Add(new DashboardDomainCommand
            {
                DomainCommandID = panelCmd,
                Title = cmdTitle,
                Style = DashboardCommandStyle.Primary,
                Attributes = { { "style", "float:right" } }
            });
            // Only the top-level "allow sharing" row, recognized by its enable command, gets the
            // user guide link.
            if (enableCmd == CmdIdEnableSharing)
            {
                statusContent.Add(
                    new DashboardCustomContent(new XmlContentGenerator(xml =>
                        {
                            DashboardLink link = new DashboardLink(TextResources.PublicLinkSharing_UserGuideLink, UrlUserGuidePublicLinkSharing);
                            return DashboardHelper.FormatDashboardContentString(xml,
                                TextResources.PublicLinkSharing_UserGuideLinkLabel,
                                link);
                        })));
            }

            // needed to change the flow of post label content
            statusContent.Add(new DashboardCustomContent("<div style='clear:both;'></div>"));
            return statusItem;
        }

        /// <summary>
        /// Invoked to update the client data protection settings from a Dashboard of the Client Configuration Utility.
        /// </summary>
        /// <remarks>
        /// Note: This method is invoked as a Vault Extsnion Method, so that the actual updates are performed with vault admin permissions.
        ///       (This way the CKUC admin user does not need to be a member of the Vault Admin group).
        /// </remarks>
        /// <param name="env">The event handler only environment which was created for handling the Vault Extension Method call and which allows to perform the updates with the privileges of the vault admin.</param>
        /// <returns></returns>
        [VaultExtensionMethod("Utilities.UpdateDataProtectionSettings", RequiredVaultAccess = CyviRelAPI.MFVaultAccess.MFVaultAccessNone)]
        public string UpdateDataProtectionSettings(EventHandlerEnvironment env)
        {
            // The command is read from the second input parameter, so at least two are required.
            if (env.InputParams.Count < 2)
            {
                throw new ArgumentException(TextResources.ClientDataProtection_ExtMethodHelp);
            }

            DataProtectionSettings dataProtectionSettings = DataProtectionSettings.Resolve(env.Vault);
            string command = env.InputParams[1];

            // Case strings must match the data protection command IDs registered in
            // GetCustomCommands.
            switch (command)
            {
                case CmdIdEnableDataProtection:
                    dataProtectionSettings.DataProtectionEnabled = true;
                    break;
                case CmdIdDisableDataProtection:
                    dataProtectionSettings.DataProtectionEnabled = false;
                    break;
                default:
                    throw new ArgumentException(string.Format(TextResources.ClientDataProtection_ExtMethodError_UnknownCommand, command));
            }

            DataProtectionSettings.Apply(env.Vault, dataProtectionSettings);

            // After save response: contains the updated content of the Client Data Protection dashboard panel (replacing the corresponding previous dashboard section)
            ConfigurationDomainCommandResponse cmdResponse = new ConfigurationDomainCommandResponse
            {
                Directives = new List<IClientDirective>
                {
                    new UpdateDashboardContent
                    {
                        // Target uses the same element ID as the panel built by
                        // GetDataProtectionStatusContent, so the replacement hits that panel.
                        Content = DashboardHelper.ToXmlString(GetDataProtectionStatusContent(dataProtectionSettings), true),
                        Target = $"#{HtmlElemIdDataProtectionStatus}",
                        Mode = DashboardUpdateMode.Replace
                    }
                }
            };


            return JsonConvert.SerializeObject(cmdResponse);
        }

        /// <summary>
        /// Builds the one-row data protection panel. The settings object is read directly, so it
        /// must not be null.
        /// </summary>
        private DashboardList GetDataProtectionStatusContent(DataProtectionSettings dataProtectionSettings)
        {
            DashboardList statusList = new DashboardList
            {
                ID = HtmlElemIdDataProtectionStatus,
                Title = TextResources.ClientDataProtection_DashboardPanelTitle,
                Items =
                {
                    GetDataProtectionStatusContent(
                        title: TextResources.ClientDataProtection_SettingLabel_Allow,
                        description: TextResources.ClientDataProtection_SettingDesc_Allow,
                        enabled: dataProtectionSettings.DataProtectionEnabled,
                        enableCmd: CmdIdEnableDataProtection,
                        disableCmd: CmdIdDisableDataProtection)
                }
            };

            return statusList;
        }

        /// <summary>
        /// Same flip pattern as the link sharing rows: when enabled the row offers the disable
        /// command, otherwise the enable command.
        /// </summary>
        private DashboardListItem GetDataProtectionStatusContent(string title, string description, bool enabled, string enableCmd, string disableCmd)
        {
            string panelCmd = "";
            string cmdTitle;
            DomainStatusSummary statusInfo = new DomainStatusSummary();
            if (enabled)
            {
                // status and hint text
                statusInfo.Status = DomainStatus.Connected;
                statusInfo.Label = TextResources.ClientDataProtection_Status_Enabled;
                panelCmd = disableCmd;
                cmdTitle = TextResources.ClientDataProtection_CmdLabel_Disable;
            }
            else
            {
                // status and hint text
                statusInfo.Status = DomainStatus.NotConfigured;
                statusInfo.Label = TextResources.ClientDataProtection_Status_Disabled;
                panelCmd = enableCmd;
                cmdTitle = TextResources.ClientDataProtection_CmdLabel_Enable;
            }

            DashboardListItem statusItem = new DashboardListItem
            {
                Title = title,
                StatusSummary = statusInfo
            };

            DashboardListItem cmdItem = statusItem;
            DashboardContentCollection labelAndCmdContent = new DashboardContentCollection();
            labelAndCmdContent.Add(new DashboardText(description));
            DashboardContentCollection panelContent = labelAndCmdContent;
            panelContent.Add(new DashboardDomainCommand
            {
                DomainCommandID = panelCmd,
                Title = cmdTitle,
                Style = DashboardCommandStyle.Primary,
                Attributes = { { "style", "float:right" } }
            });
            // needed to change the flow of post label content
            labelAndCmdContent.Add(new DashboardCustomContent("<div style='clear:both;'></div>"));
            cmdItem.InnerContent = labelAndCmdContent;
            return statusItem;
        }

        /// <summary>
        /// ModuleKey used for identifying the session keys.
        /// </summary>
        /// <returns></returns>
        public override string GetConfigKey() =>
            "M-Files.ComplianceKit.Utilities";

        /// <summary>
        /// Name of the module.
        /// </summary>
        /// <returns></returns>
        public override string GetModuleName() =>
            "Utilities";

        /// <summary>
        /// Description of the module.
        /// </summary>
        /// <returns></returns>
        public override string GetModuleDescription() =>
            TextResources.UtilitiesModuleDescription;

        /// <summary>
        /// Reads the configuration of the module from the named value storage. 
        /// </summary>
        /// <param name="vault">The vault.</param>
        public override void LoadConfiguration(Vault vault)
        {
            this.RegisterUpgradeActions(new List<CyviRel.ComplianceKit.QMS_Core.ConfigurationUpgrader.ConfigurationUpgradeAction>
            {
                new UniqueIdNamedValueStorageUpgradeAction(this.GetConfigKey())
            });

            // Loads the stored configuration under the module key and StorageKey, after the
            // upgrade action for that key has been registered.
            this.Configuration = ModuleManager.ConfigurationStorage.Load<UtilitiesConfiguration>(vault, this.GetConfigKey(), this.StorageKey);

            // FileVersion.Property is left unassigned while the option is disabled. The handlers
            // that read it are then filtered out by GetMethodsByAttribute.
            if (Config.FileVersionOptions != null && Config.FileVersionOptions.Enabled)
            {
                // assign the mandatory dependent configuration items
                // NOTE:
                // the metadata structure propdef is by design not part of the configuration
                // so that the structure can be migrated independently and before applying the structure elements based configuration
                FileVersion.Property = "M-Files.ComplianceKit.FileVersion";
            }
        }

        /// <summary>
        /// Validates the configuration syntax.
        /// </summary>
        /// <param name="configurationData"></param>
        public override void ValidateConfigurationSyntax(string configurationData) =>
            ModuleManager.ConfigurationStorage.Deserialize<UtilitiesConfiguration>(configurationData);

        /// <summary>
        /// Validates the configuration against a vault.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="validationResult"></param>
        public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
        {
            // Collects whether any check failed, and validity is set once at the end. Unresolved
            // identifiers mark the configuration invalid without adding a custom failure here.
            bool bAnyMessage = false;
            if (!ModuleManager.MetadataStructureValidator.ValidateItem(
                vault,
                Configuration,
                Configuration,
                validationResult,
                null))
            {
                bAnyMessage = true;
            }

            if (Config.FileVersionOptions != null && Config.FileVersionOptions.Enabled)
            {
                // check the built in file version propdef
                if (!ModuleManager.MetadataStructureValidator.ValidateItem(
                    vault,
                    Configuration,
                    typeof(FileVersion),
                    validationResult,
                    null))
                {
                    bAnyMessage = true;
                }

                if (!Config.FileVersionOptions.Filters.IsNullOrEmpty())
                {
                    foreach (Filter filter in Config.FileVersionOptions.Filters)
                    {
                        // Only filters with both a resolved class and a resolved object type are
                        // cross-checked.
                        if (filter != null && !filter.Class.IsNullOrUnresolved() && !filter.ObjType.IsNullOrUnresolved())
                        {
                            int objType = filter.ObjType.ID;
                            // A document collection filter is compared as document, so document
                            // classes are accepted for it.
                            if (objType == (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
                                objType = (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument;
                            var objClass2 = vault.ClassOperations.GetObjectClass(filter.Class.ID);
                            if (objClass2.ObjectType != objType)
                            {
                                var objType2 = vault.ObjectTypeOperations.GetObjectType(filter.ObjType.ID);
                                validationResult.ReportCustomFailure(
                                    Config,
                                    MFMetadataStructureItem.MFMetadataStructureItemClass,
                                    filter.Class,
                                    string.Format(TextResources.ValidationError_ObjectClass_OwnerObjectType_Mismatch,
                                        objClass2.Name,
                                        objType2.NameSingular));
                                bAnyMessage = true;
                            }
                        }
                    }
                }
            }
            if (Config.Sequences != null)
            {
                // Identifiers must be non-blank, at most MaxNvsKeyLength (100) characters and
                // unique. Uniqueness uses an exact, case-sensitive comparison.
                List<string> sequenceIdentifiers = new List<string>();
                foreach (var item in Config.Sequences.Where(s => s is not null))
                {
                    if (string.IsNullOrWhiteSpace(item.SequenceIdentifier))
                    {
                        validationResult.ReportCustomFailure(
                            item: Configuration,
                            customFailureType: TextResources.CustomFailureTypeConfiguration,
                            relatedItem: new MFIdentifier("SequenceIdentifier"),
                            description: TextResources.UtilitiesErrorSequenceIdentifierMissing);
                        bAnyMessage = true;
                    }
                    else if (item.SequenceIdentifier.Length > MaxNvsKeyLength)
                    {
                        validationResult.ReportCustomFailure(
                            item: Configuration,
                            customFailureType: TextResources.CustomFailureTypeConfiguration,
                            relatedItem: new MFIdentifier("SequenceIdentifier"),
                            description: TextResources.UtilitiesErrorSequenceIdentifierTooLong);
                        bAnyMessage = true;
                    }
                    else if (sequenceIdentifiers.Contains(item.SequenceIdentifier))
                    {
                        validationResult.ReportCustomFailure(
                            item: Configuration,
                            customFailureType: TextResources.CustomFailureTypeConfiguration,
                            relatedItem: new MFIdentifier("SequenceIdentifier"),
                            description: TextResources.UtilitiesErrorSequenceIdentifierNotUnique);
                        bAnyMessage = true;
                    }
                    else
                    {
                        sequenceIdentifiers.Add(item.SequenceIdentifier);
                    }

                    if (item.SequenceValueProperty == null || string.IsNullOrWhiteSpace(item.SequenceValueProperty.ToString()))
                    {
                        validationResult.MissingValue(
                            item: Configuration,
                            valueName: "SequenceValueProperty",
                            errorMessage: "");
                        bAnyMessage = true;
                    }
                    else if (item.SequenceValueProperty.IsNullOrUnresolved())
                    {
                        bAnyMessage = true;
                    }
                    else
                    {
                        // special check - not part of vault validation
                        // autogenerated properties can be written with PropertyValues.SaveProperties but not with M-Files.Vault.ObjectPropertyOperations.SetProperty
                        var sequencingPropertyDefinition = vault.PropertyDefOperations.GetPropertyDef((int)item.SequenceValueProperty);
                        // Only text or multi-line text properties calculated with VBScript are
                        // accepted as value property.
                        if (sequencingPropertyDefinition.AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeCalculatedWithVBScript || (sequencingPropertyDefinition.DataType != MFDataType.MFDatatypeText && sequencingPropertyDefinition.DataType != MFDataType.MFDatatypeMultiLineText))
                        {
                            validationResult.ReportCustomFailure(
                                item: Configuration,
                                customFailureType: TextResources.CustomFailureTypeConfiguration,
                                relatedItem: new MFIdentifier(sequencingPropertyDefinition.Name),
                                description: TextResources.UtilitiesErrorSequenceValuePropertyNotAccepted);
                            bAnyMessage = true;
                        }
                    }
                    // only allow alphanumeric values
                    if (!item.InitialValue.IsNullOrEmpty())
                    {
                        // only alphanumeric values -> validate purely alphanumeric content
                        if (!Regex.IsMatch(item.InitialValue, "^([a-z]+|[A-Z]+|[0-9]+)$"))
                        {
                            validationResult.ReportCustomFailure(
                                item: Configuration,
                                customFailureType: TextResources.CustomFailureTypeConfiguration,
                                relatedItem: new MFIdentifier("InitialValue"),
                                description: TextResources.ValueFormatNotAccepted);
                            bAnyMessage = true;
                        }
                    }

                    // Sequencing properties must be lookup or multi-select lookup, and each ID may
                    // appear only once per sequence. Null entries are skipped.
                    if (!item.PropertyDefs.IsNullOrEmpty())
                    {
                        List<int> properties = new List<int>();
                        foreach (var pdefItem in item.PropertyDefs.Where(pd => pd is not null))
                        {
                            if (!pdefItem.IsNullOrUnresolved())
                            {
                                var propDef = vault.PropertyDefOperations.GetPropertyDef(pdefItem.ID);
                                if (propDef.DataType != MFDataType.MFDatatypeLookup && propDef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                                {
                                    validationResult.ReportCustomFailure(
                                        item: Configuration,
                                        customFailureType: TextResources.CustomFailureTypeConfiguration,
                                        relatedItem: pdefItem,
                                        description: TextResources.UtilitiesErrorNotALookupValue);
                                    bAnyMessage = true;
                                }
                                else if (properties.Contains(pdefItem.ID))
                                {
                                    validationResult.ReportCustomFailure(
                                        item: Configuration,
                                        customFailureType: TextResources.CustomFailureTypeConfiguration,
                                        relatedItem: pdefItem,
                                        description: string.Format(TextResources.UtilitiesErrorDuplicateSequencingProperty, pdefItem.ID));
                                    bAnyMessage = true;
                                }
                                else
                                {
                                    properties.Add(pdefItem.ID);
                                }
                            }
                            else
                            {
                                bAnyMessage = true;
                            }
                        }
                    }
                }
            }

            Configuration.SetValidity(!bAnyMessage);
        }

        /// <summary>
        /// Invoked when a Vault application is starting up.
        /// </summary>
        public override void Start()
        {
            base.Start();

            // always read at least for the identifiers - so disabled sequences will be saved as NoOp on sequence delete
            if (Config != null && Config.Enabled)
            {
                UniqueIDSequence.ReadExistingSequenceKeys(ModuleManager.PermanentVault);
            }
        }

        /// <summary>
        /// Adds the link sharing and data protection panels after the base content. Their element
        /// IDs are the targets that the extension method responses replace.
        /// </summary>
        public override void CustomizeDashboardContent(StatusDashboard dashboard, ModuleConfigurationStatus status, int currentUserId)
        {
            // IMPORTANT:
            // Since one object element is related to the context of a IDashboardContent (this[index] for the given dashboard content item)
            // each element must be added seperatly to avoid drag and drop crosstalk between each other (but not between different elements if assigned within a collection)
            // The element owner name is appended automatically at the end of the context (this[index].utl)
            // NOTE:
            // It is possible to group the element either with a IDashboardGroup - or with a IDashboardContent collection

            // update the base implementation which is returning the default reference of the configuration status for each module
            // - this updates the status counter wich relates to the objects stored by the utilities module (milestone events / protocol entries)
            // NOTE: we cannot remove the auto appended config status dashboard item - which is also applied in the CustomizeDashboardContent base function
            //	     and which is required since we are using an custom CustomizeDashboardContent without any adressess on the module itself
            //		 (like TextResources files - which do not exist in the CKUC)
            base.CustomizeDashboardContent(
                dashboard: dashboard,
                status: status,
                currentUserId: currentUserId);

            // create p public link sharing dashboard list control
            PublicLinkSettings publicLinkSettings = PublicLinkSettings.Resolve(ModuleManager.PermanentVault);
            IDashboardContent publicLinkSettingsPanel = GetPublicLinkSharingStatusContent(publicLinkSettings);
            dashboard.Contents.Add(publicLinkSettingsPanel);

            // create a Client data protection dashboard list control
            DataProtectionSettings dataProtectionSettings = DataProtectionSettings.Resolve(ModuleManager.PermanentVault);
            IDashboardContent dataProtectionSettingsPanel = GetDataProtectionStatusContent(dataProtectionSettings);
            dashboard.Contents.Add(dataProtectionSettingsPanel);
        }

        /// <summary>
        /// Registers one domain command per setting toggle. Each command ID is also passed as the
        /// command argument of the matching extension method.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
        {
            List<IConfigurationDomainCommand> customCommands = base.GetCustomCommands(status);

            customCommands.Add(GetPublicLinkSharingCommand(CmdIdEnableSharing));
            customCommands.Add(GetPublicLinkSharingCommand(CmdIdDisableSharing));
            customCommands.Add(GetPublicLinkSharingCommand(CmdIdEnableSharingLatest));
            customCommands.Add(GetPublicLinkSharingCommand(CmdIdDisableSharingLatest));
            customCommands.Add(GetClientDataProtectionCommand(CmdIdEnableDataProtection));
            customCommands.Add(GetClientDataProtectionCommand(CmdIdDisableDataProtection));

            return customCommands;
        }

        private IConfigurationDomainCommand GetPublicLinkSharingCommand(string cmdID)
        {
            // The command ID doubles as the extension method argument that the switch in
            // UpdatePublicLinkSharingSettings reads.
            VaultExtensionMethodCall updateCall = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodUpdatePublicLinkSharingSettings, cmdID);
            MethodSourceDefinition updateDefinition = new MethodSourceDefinition(new VaultExtensionMethodSource
            {
                Read = updateCall
            });
            return new ConfigurationDomainCommand
            {
                ID = cmdID,
                ExtensionMethod = updateDefinition
            };
        }

        private IConfigurationDomainCommand GetClientDataProtectionCommand(string cmdID)
        {
            // The command ID doubles as the extension method argument that the switch in
            // UpdateDataProtectionSettings reads.
            VaultExtensionMethodCall readCall = ComplianceKitDomainHelper.GetExtMethodCall(ExtMethodUpdateDataProtectionSettings, cmdID);
            MethodSourceDefinition readDefinition = new MethodSourceDefinition(new VaultExtensionMethodSource
            {
                Read = readCall
            });
            return new ConfigurationDomainCommand
            {
                ID = cmdID,
                ExtensionMethod = readDefinition
            };
        }

        /// <summary>
        /// These two names match the extension methods that GetMethodsByAttribute keeps when the
        /// module is disabled.
        /// </summary>
        public override IEnumerable<string> GetAllowedExtensionMethods()
        {
            return new[]
            {
                 ExtMethodUpdatePublicLinkSharingSettings
                ,ExtMethodUpdateDataProtectionSettings
            };
        }

        /// <summary>
        /// Writes Yes as DWORD 1 and No as DWORD 0. Any other option value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void ApplyAssignmentPermissionsInRegistry(RegistryKey rootKey, string keyName, BooleanOptions booleanOption)
        {
            switch (booleanOption)
            {
                case BooleanOptions.No:
                    RegistryHelper.WriteDWORD(rootKey, keyName, 0);
                    break;
                case BooleanOptions.Yes:
                    RegistryHelper.WriteDWORD(rootKey, keyName, 1);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(booleanOption), booleanOption, null);
            }
        }

        private void RemoveAssignmentPermissionsInRegistry(RegistryKey rootKey, string keyName)
        {
            // Deletes only a value that exists, so a missing value is not an error.
            if (RegistryHelper.ValueExists(rootKey, keyName))
            {
                rootKey.DeleteValue(keyName);
            }
        }

        /// <summary>
        /// A change counts only when the current version has exactly one file and a previous
        /// version exists with at least one file. If a previous file with the same GUID has the
        /// same change time and file system name, it is unchanged. Single-file objects additionally
        /// need an unchanged title. If no previous file shares the GUID, the result stays true.
        /// </summary>
        private bool HasObjectFileChanged(ObjVerEx objVerEx)
        {
            bool bHasObjectFileChanged = false;
            if (objVerEx.PreviousVersion != null)
            {
                var vault = objVerEx.Vault;
                // getting the object files of an object in edit mode within the before checkin changes
                // event handler throws an error -> so should check if we are in the event handler
                ObjectFiles currentVersionObjectFiles = objVerEx.Info.ObjectCheckedOut ? vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer) : vault.ObjectFileOperations.GetFiles(objVerEx.ObjVer);
                ObjectFiles prevVersionObjectFiles = vault.ObjectFileOperations.GetFiles(objVerEx.PreviousVersion.ObjVer);
                if (currentVersionObjectFiles.Count == 1 && prevVersionObjectFiles.Count >= 1)
                {
                    bHasObjectFileChanged = true;
                    // Only consider updateed files - ignore newly added files
                    for (int i = 1; i <= prevVersionObjectFiles.Count; ++i)
                    {
                        if (prevVersionObjectFiles[i].FileGUID == currentVersionObjectFiles[1].FileGUID)
                        {
                            // no check in triggered, if only title changed
                            if (currentVersionObjectFiles[1].ChangeTimeUtc.CompareTo(prevVersionObjectFiles[i].ChangeTimeUtc) == 0 &&
                                currentVersionObjectFiles[1].GetNameForFileSystem() == prevVersionObjectFiles[i].GetNameForFileSystem() &&
                                // special check for saves of single file objects
                                // this case always triggers a metadata change - since the GUI is invoking 2 save steps independently
                                // - first one will change the title only
                                // - second one will update the file - but the update is still recognized as title change only
                                // => so we have to trigger the after checkin event from a save as well, if the object instance title is updated
                                (!objVerEx.Info.SingleFile || objVerEx.Title.Equals(objVerEx.PreviousVersion.Title)))// since Title is ignored on multi file objects, the following check is ignored for the multi-file scenario
                            {
                                bHasObjectFileChanged = false;
                            }
                            break;
                        }
                    }
                }
            }

            return bHasObjectFileChanged;
        }

        /// <summary>
        /// Starts at 1. Only when the previous version has exactly one file is that file's version
        /// taken. Example: a previous single file at file version 7 gives 7.
        /// </summary>
        private int ResolveInitialFileVersion(ObjVerEx objVerEx)
        {
            int initialFileVersion = 1;
            if (objVerEx.PreviousVersion != null)
            {
                ObjectFiles previousVersionObjectFiles = objVerEx.Vault.ObjectFileOperations.GetFiles(objVerEx.PreviousVersion.ObjVer);
                if (previousVersionObjectFiles.Count == 1)
                {
                    initialFileVersion = previousVersionObjectFiles[1].FileVer.Version;
                }
            }

            return initialFileVersion;
        }

        /// <summary>
        /// True only for a single file whose extension appears in the server's supported extension
        /// setting. A literal "ALL" entry matches any extension. It is false when the setting
        /// cannot be read.
        /// </summary>
        private bool IsFileMetadataUpdateEnabled(ObjVerEx objVerEx)
        {
            bool metadataUpdateEnabled = false;

            var vault = objVerEx.Vault;
            // getting the object files of an object in edit mode within the before checkin changes
            // event handler throws an error -> so should check if we are in the event handler
            ObjectFiles currentVersionObjectFiles = objVerEx.Info.ObjectCheckedOut ? vault.ObjectFileOperations.GetFilesForModificationInEventHandler(objVerEx.ObjVer) : vault.ObjectFileOperations.GetFiles(objVerEx.ObjVer);
            if (currentVersionObjectFiles.Count == 1 && CyviRel.ComplianceKit.Common.VaultSettings.GetSettingValues(objVerEx.Vault, "MFServer.UpdateMetadataInFileOnCheckInSupportedExtensions", out IEnumerable<string> supportedExtensions))
            {
                // A missing extension compares as empty, and the extension is lowercased before it
                // is compared with each lowercased entry.
                var currentExtension = (currentVersionObjectFiles[1].Extension ?? "").ToLower();
                foreach (var supportedExtension in supportedExtensions)
                {
                    if (supportedExtension != null && (supportedExtension == "ALL" || supportedExtension.ToLower() == currentExtension))
                    {
                        metadataUpdateEnabled = true;
                        break;
                    }
                }
            }

            return metadataUpdateEnabled;
        }
    }
}
