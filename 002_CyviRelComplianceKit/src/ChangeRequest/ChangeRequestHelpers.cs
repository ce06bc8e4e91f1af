/*
 * Builds change request wrappers from vault object versions and works out their status.
 * CreateChangeRequest rejects objects that are not change requests or are deleted. It then finds a
 * class configuration by scanning each public array property of the module's class collection, and
 * creates that configuration's type by reflection. GetChangeRequestStatus reads a status lookup
 * property, but prefers the value a workflow state's set-property-value action assigns when the
 * object is new or its state has just changed. GetStatusFromTypedValue and GetIdentifierFromStatus
 * translate in both directions between the same five item GUIDs and the status enum.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.MetadataCache;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace CyviRel.ComplianceKit.ChangeRequest
{
    internal static class ChangeRequestHelpers
    {
        /// <summary>
        /// Creates correct <see cref="ChangeRequest"/> -type for the given <see cref="ObjVerEx"/>.
        /// The type of the result depends on the <see cref="IChangeRequestClassConfiguration"/> of the specified <see cref="ObjectVersion"/>.
        /// </summary>
        /// <param name="objVerEx"><see cref="ObjVerEx"/> to be created.</param>
        /// <exception cref="ArgumentNullException"><paramref name="objVerEx"/> must be specified.</exception>
        public static ChangeRequest CreateChangeRequest(ChangeRequestModule module, ObjVerEx objVerEx)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            if (objVerEx == null)
                throw new ArgumentNullException(nameof(objVerEx));
            
            // Objects of any other type give null rather than an exception, so callers must handle
            // a null result.
            if (objVerEx.Type != objVerEx.Vault.ResolveID(typeof(ObjType), "M-Files.ChangeRequest.ChangeRequest"))
                return null;
            
            // Deleted objects also give null, which is checked only after the type test.
            if (objVerEx.Info.Deleted)
                return null;

            var changeRequestConf = GetChangeRequestConf(module, objVerEx);

            ChangeRequest changeRequest = null;

            // A matching configuration's Type is created through a constructor taking module,
            // object and configuration, and the result is cast to DocumentChangeRequest; with no
            // match, a plain ChangeRequest with a null configuration is returned.
            if (changeRequestConf != null)
                changeRequest = (DocumentChangeRequest)Activator.CreateInstance(changeRequestConf.Type, module, objVerEx, changeRequestConf);
            else
                changeRequest = new ChangeRequest(module, objVerEx, null);

            return changeRequest;
        }

        public static ChangeRequestStatus GetChangeRequestStatus(ObjVerEx changeRequestObjVerEx)
        {
            // The status property is resolved by its alias on every call and then used for both
            // the current and the previous version.
            var statusPropertyDefId = changeRequestObjVerEx.Vault.ResolveID(typeof(PropertyDef), "M-Files.ChangeRequest.ChangeRequestStatuses");

            //No previous version means it is a new Change Request
            if (changeRequestObjVerEx.PreviousVersion == null)
            {
                //Check for statuses set by the workflow
                var setPropertyValue = TryGetSetPropertyValueFromState(changeRequestObjVerEx);

                // For a new object, a status set by the current state's action takes precedence
                // over the value stored on the object.
                if (setPropertyValue != null)
                    return GetStatusFromTypedValue(setPropertyValue);

                //If no Status is set by any state, read the status from the creation property value
                if (changeRequestObjVerEx.GetProperty(statusPropertyDefId)?.TypedValue.IsNULL() == false)
                    return GetStatusFromTypedValue(changeRequestObjVerEx.GetProperty(statusPropertyDefId).TypedValue);

                return ChangeRequestStatus.Unknown;
            }
                
            //To find out if the state changed, try checking against previous version
            var previousChanges = new ObjVerChanges(changeRequestObjVerEx);

            if (previousChanges.HasChanged(MFBuiltInPropertyDef.MFBuiltInPropertyDefState))
            {
                //Check for statuses set by the workflow
                var setPropertyValue = TryGetSetPropertyValueFromState(changeRequestObjVerEx);

                var oldPropertyValue = changeRequestObjVerEx.PreviousVersion.GetProperty(statusPropertyDefId);

                if (setPropertyValue != null)
                {
                    // The workflow value wins only if the previous version had no status or held a
                    // different item. For example, if the previous status was Approved and the new
                    // state also sets Approved, control falls through and reads the current
                    // property instead.
                    if (oldPropertyValue == null || oldPropertyValue.TypedValue.IsNULL() || setPropertyValue.GetValueAsLookup().Item != oldPropertyValue.TypedValue.GetValueAsLookup().Item)
                        return GetStatusFromTypedValue(setPropertyValue);
                }
            }

            // This is also reached when the state did not change or its action sets no status; a
            // missing property gives Unknown.
            var statusProperty = changeRequestObjVerEx.GetProperty(statusPropertyDefId);

            if (statusProperty == null)
                return ChangeRequestStatus.Unknown;

            return GetStatusFromTypedValue(statusProperty.TypedValue);
        }

        /// <summary>
        /// Compares the already computed Status of the change request with the status stored on the
        /// previous version.
        /// </summary>
        public static bool HasChangeRequestStatusChanged(ChangeRequest changeRequest)
        {
            var currentChangeRequestObject = changeRequest.ObjVerEx;
            var currentChangeRequestStatus = changeRequest.Status;

            var previousVersion = currentChangeRequestObject.PreviousVersion;

            // A first version, or a previous version without the property, counts as a change.
            if (previousVersion == null)
                return true;

            // Here the property is looked up by its alias string rather than by a resolved ID.
            var status = previousVersion.GetProperty("M-Files.ChangeRequest.ChangeRequestStatuses");

            if (status == null)
                return true;

            if (GetStatusFromTypedValue(status.TypedValue) != currentChangeRequestStatus)
                return true;

            return false;
        }

        /// <summary>
        /// A NULL value, or any item GUID other than the five listed, gives Unknown. The comparison
        /// is an exact string match, including braces and letter case.
        /// </summary>
        public static ChangeRequestStatus GetStatusFromTypedValue(TypedValue value)
        {
            if (!value.IsNULL())
            {
                var changeRequestState = value.GetValueAsLookup().ItemGUID;

                if (changeRequestState == "{43CA9A34-72FC-4894-A7DD-B2BC7092398B}")
                    return ChangeRequestStatus.Approved;
                if (changeRequestState == "{6C0D9BDD-66B0-4E4A-899F-6125619777C1}")
                    return ChangeRequestStatus.Completed;
                if (changeRequestState == "{439E6EA9-D22D-4760-BCD8-76729F0782E0}")
                    return ChangeRequestStatus.Cancelled;
                if (changeRequestState == "{60C9F1ED-1AA8-4A36-8AA0-6E0A093AEFF9}")
                    return ChangeRequestStatus.UnderRevisement;
                if (changeRequestState == "{F28C6653-838B-4987-BB20-B9CDC2A5DF33}")
                    return ChangeRequestStatus.InProgress;
            }

            return ChangeRequestStatus.Unknown;
        }

        /// <summary>
        /// Inverse of GetStatusFromTypedValue, so the GUID strings in both methods must stay
        /// identical. Unknown, or any other value, gives null.
        /// </summary>
        public static MFIdentifier GetIdentifierFromStatus(ChangeRequestStatus status)
        {
            if (status == ChangeRequestStatus.Approved)
                return new MFIdentifier("{43CA9A34-72FC-4894-A7DD-B2BC7092398B}");
 
            if (status == ChangeRequestStatus.Completed)
                return new MFIdentifier("{6C0D9BDD-66B0-4E4A-899F-6125619777C1}");

            if (status == ChangeRequestStatus.Cancelled)
                return new MFIdentifier("{439E6EA9-D22D-4760-BCD8-76729F0782E0}");

            if (status == ChangeRequestStatus.UnderRevisement)
                return new MFIdentifier("{60C9F1ED-1AA8-4A36-8AA0-6E0A093AEFF9}");

            if (status == ChangeRequestStatus.InProgress)
                return new MFIdentifier("{F28C6653-838B-4987-BB20-B9CDC2A5DF33}");
            
            return null;
        }

        /// <summary>
        /// Extension form: true when the object's class appears among the configured
        /// version-controlled classes.
        /// </summary>
        public static bool IsControlledDocChangeRequestControlled(this ChangeRequestConfiguration config, ObjVerEx objVerEx)
        {
            var controlledDocumentClassConfiguration = GetControlledDocumentClassConfiguration(config, objVerEx);

            return controlledDocumentClassConfiguration != null;
        }

        public static VersionControlClassControlled GetControlledDocumentClassConfiguration(ChangeRequestConfiguration config, ObjVerEx objVerEx)
        {
            // Each entry's class is resolved against the object's own vault. The first entry whose
            // ID equals the object's class wins, and null is returned when none matches.
            return config.VersionControlledClasses.FirstOrDefault(controlClass => controlClass.Class.Resolve(objVerEx.Vault, typeof(ObjectClass)).ID == objVerEx.Class);
        }

        #region Private Methods
        /// <summary>
        /// Reads the status value set by the "Set Value" action of the object version's state.
        /// </summary>
        /// <param name="objVerEx">Object to read the value from.</param>
        /// <returns>The <see cref="TypedValue"/> set by the state or <see langword="null"/>.</returns>
        private static TypedValue TryGetSetPropertyValueFromState(ObjVerEx objVerEx)
        {
            // Get the current state.
            if (objVerEx.State == -1)
                return null;

            // Get the state admin.
            StateAdmin stateAdmin;
            // A MetadataCacheVault supplies the state admin from its cache; otherwise it is
            // requested from the vault. A state of -1 has already returned null above.
            if (objVerEx.Vault is MetadataCacheVault metadataCacheVault)
            {
                // Use the metadata cache to look this up.
                stateAdmin = metadataCacheVault.GetStateAdmin(objVerEx.State);
            }
            else
            {
                // Get the state admin from the server.
                stateAdmin = objVerEx.Vault.GetStateAdmin(objVerEx.State);
            }

            // Get the "set property value" action for status.
            return stateAdmin.GetStateActionSetPropertyValue(objVerEx.Vault.ResolveID(typeof(PropertyDef), "M-Files.ChangeRequest.ChangeRequestStatuses"));
        }

        private static IChangeRequestClassConfiguration GetChangeRequestConf(ChangeRequestModule module, ObjVerEx objVerEx)
        {
            // Every public instance property of the collection is read as an
            // IChangeRequestClassConfiguration array, so each such property must have that type
            // for the cast to hold.
            foreach (var prop in typeof(ChangeRequestClassCollection).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var conf = (IChangeRequestClassConfiguration[])prop.GetValue(module.Config.Classes);

                // Null arrays are skipped, and the first configuration found whose class matches
                // the object is returned.
                if (conf != null)
                {
                    foreach (var c in conf)
                        if ((int)c.Class.Resolve(objVerEx.Vault, typeof(ObjectClass)) == objVerEx.Class)
                            return c;
                }
            }

            // No match means CreateChangeRequest falls back to a plain ChangeRequest.
            return null;
        }
        #endregion
    }
}
