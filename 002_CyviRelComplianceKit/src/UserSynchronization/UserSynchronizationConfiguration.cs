using CyviRel.ComplianceKit.Resources;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAuthoring;
using CyviRel.VAF.Configuration.Validation;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.UserSynchronization
{
    /// <summary>
    /// Configuration for the User Synchronization module's settings as a whole.
    /// </summary>
    [DataContract(Namespace = "")]
    [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration))]
    public class UserSynchronizationConfiguration : ComplianceKitBasicConfiguration
    {
        // General Settings

        /// <summary>
        /// Class That will store user information. "Authentication Account" type object by default.
        /// </summary>
        [MFClass()]
        public MFIdentifier Class = "M-Files.UserSynchronization.User";

        /// <summary>
        /// The class object type ID.
        /// </summary>
        [JsonIgnore]
        public int ObjectType { get; private set; }

        /// <summary>
        /// Property that determines whether the authentication account is disabled by the source system.
        /// User accounts are enabled by default. 
        /// </summary>
        [DataMember (Order = 2)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration_pEnabledAccountExists), Label = "Enabled Account Exists")]
        public MFIdentifier EnabledAccountExists { get; set; }

        /// <summary>
        /// Property that determines whether a new person in the source system automatically generates a new authentication account or not.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration_pObjectCreationEnabled), DefaultValue = true, Label = "Object Creation Enabled")]
        public bool ObjectCreationEnabled { get; set; }

        /// <summary>
        /// Whether to poll actively or passively
        /// </summary>
        [DataMember(Order = 4)]
        [RequireWhen(false, typeof(RequireWhenModuleEnabledCondition))]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration_pActiveSynchronization), Label = "Active Synchronization")]
        public bool ActiveSynchronization { get; set; }

        /// <summary>
        /// How often to perform a background synchronization (in minutes). 
        ///     Default is 0 (no Synchronization).
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration_pBackgroundSyncIntervalInMinutes), Label = "Background Sync Interval in Minutes", DefaultValue = 0)]
        public int BackgroundSyncIntervalInMinutes { get; set; }

        /// <summary>
        /// Maximum interval between successful background polling attempts (in seconds) for the synchronization queue.
        ///     Default is 30 seconds.
        /// </summary>
        [DataMember(Order = 6)]
        [JsonConfIntegerEditor(DefaultValue = 15, HelpTextResourceId = nameof(TextResources.MaxPollingIntervalInSeconds_HelpText), Label = "$$" + nameof(TextResources.MaxPollingIntervalInSeconds_Label), Min = 5)]
        public int MaxPollingIntervalInSeconds { get; set; } = 30;

        /// <summary>
        /// Whether to allow multiple users to have the same email address.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.UserSynchronization_cUserSynchronizationConfiguration_pAllowDuplicateUsers), DefaultValue = false, Label = "Allow Duplicate Users")]
        public bool AllowDuplicateUsers { get; set; }

        /// <summary>
        /// Test mode settings
        /// </summary>
        [DataMember(Order = 99)]
        [JsonConfEditor(Label ="Test Mode", ShowWhen = ".parent._children{.key == 'TestMode' && .value != ''}")]
        public TestModeSettings TestMode { get; set; }

        /// <summary>
        /// Property that determines whether the default (class-associated) name property
        ///     can be used as the property to store the user's login name.
        /// </summary>
        [JsonIgnore]
        public int ClassAssociatedNamePropertyDef { get; private set; }

        /// <summary>
        /// Datatype of the default (class-associated) name property.
        /// This can be used to determine plugin capabilities.
        /// </summary>
        [JsonIgnore]
        public MFDataType ClassAssociatedNamePropertyDefDatatype { get; private set; }

        /// <summary>
        /// Datatype of the configured Full Name Property Definition.
        /// This can be used to determine plugin capabilities.
        /// </summary>
        [JsonIgnore]
        public MFDataType FullNamePropertyDefDatatype { get; private set; }

        /// <summary>
        /// Datatype of the configured Domain Definition Property.
        /// This can be used to determine plugin capabilities.
        /// </summary>
        [JsonIgnore]
        public MFDataType DomainPropertyDefDatatype { get; private set; }

        /// <summary>
        /// This stays null when the NACLAlias alias is missing from the vault, because the NACL is
        /// not required.
        /// </summary>
        [JsonIgnore]
        public NamedACL NACL { get; private set; }

        /// <summary>
        /// Marked Required = false, so the framework does not fail configuration when this alias is
        /// absent.
        /// </summary>
        [MFNamedACL(Required = false)]
        private const string NACLAlias = "M-Files.UserSynchronization.NACL";

        /// <summary>
        /// Holds the IDs of the class's associated property definitions. Duplicate IDs collapse
        /// because this is a set.
        /// </summary>
        [JsonIgnore]
        public HashSet<int> ClassAssociatedPropertyDefs { get; private set; }
        // Property Settings

        /// <summary>
        /// An ID of the mandatory property that denotes the user's full name.
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeMultiLineText })]
        public MFIdentifier FullNameProperty = "M-Files.UserSynchronization.FullName";

        /// <summary>
        /// An ID of the propertydef that is used for the user's login name.
        /// </summary>
        [MFPropertyDef(ValueList = MFBuiltInValueList.MFBuiltInValueListLoginAccounts, Datatypes = new[] { MFDataType.MFDatatypeLookup })]
        public MFIdentifier UserNameProperty = "M-Files.UserSynchronization.UserName";

        /// <summary>
        /// The propertydef of the user's groups (optional). This must be a multiselect propertydef or
        ///     else only one group will be collected.
        /// </summary>
        [MFPropertyDef(Required = false, ValueList = MFBuiltInValueList.MFBuiltInValueListUserGroups, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup})]
        public MFIdentifier UserGroupsProperty = "M-Files.UserSynchronization.UserGroups";

        /// <summary>
        /// The propertydef that contains the user's email address (optional).
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeMultiLineText })]
        public MFIdentifier EmailProperty = "M-Files.UserSynchronization.Email";

        /// <summary>
        /// The name of the property that determines if an authentication account is enabled/disabled
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
        public MFIdentifier DisabledProperty = "M-Files.UserSynchronization.Disabled";

        /// <summary>
        /// The name of the property that determines if an object is deleted or undeleted
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
        public MFIdentifier DeletedProperty = "M-Files.UserSynchronization.Deleted";

        /// <summary>
        /// The name of the property that can be used to store the domain of the user.
        /// </summary>
        [MFPropertyDef(Required = false, Datatypes = new[] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeMultiLineText })]
        public MFIdentifier DomainProperty = "M-Files.UserSynchronization.Domain";

        /// <summary>
        /// Required attributes already exist within the vault when this method is called.
        ///     The class has to have the required propertydefs as class properties.
        ///     This method checks that as well.
        /// </summary>
        /// <param name="vault"></param>
        /// <returns>Validation success</returns>
        public bool Validate(Vault vault, ValidationResultBase validationResult)
        {
            // The method returns true whenever nothing throws, even if Class is null and none of
            // the class checks ran.
            var isValid = true;

            // Any exception from a lookup, such as a class alias that does not resolve, is
            // reported as one custom failure carrying the exception message. Properties assigned
            // before the throw keep their new values.
            try
            {
                // Ensure the configured object class exists, if it has been provided
                if (this.Class != null)
                {
                    // Get object values
                    ObjectClass classType = vault.ClassOperations.GetObjectClass(Class.Resolve(vault, typeof(ObjectClass)));
                    // ObjectType and the other JsonIgnore members are computed here and nowhere
                    // else in this type, so they hold defaults until Validate has run against a
                    // vault.
                    this.ObjectType = classType.ObjectType;

                    // Get the named acl that is used to control access to manual edits of the objects
                    int NaclID = vault.NamedACLOperations.GetNamedACLIDByAlias(NACLAlias);
                    // -1000 is compared as the "alias not found" result; when it matches, NACL
                    // keeps its previous value, which stays null unless an earlier call set it.
                    if (NaclID != -1000)
                    {
                        this.NACL = vault.NamedACLOperations.GetNamedACL(NaclID);
                    }

                    // Get Class and Associated PropertyDef ID/Datatypes
                    // We will treat the Object's name property as a candidate for the user's login name, if it is provided.
                    if (EnabledAccountExists == null)
                        EnabledAccountExists = new MFIdentifier();

                    // A null identifier is swapped for an empty MFIdentifier before this call, so
                    // Resolve is never called on null. Its return value is discarded; the resolved
                    // state stays on the identifier itself.
                    EnabledAccountExists.Resolve(vault, typeof(PropertyDef));

                    // The set is rebuilt on every call, so a class whose associated properties
                    // changed since the last validation leaves no stale IDs behind.
                    ClassAssociatedPropertyDefs = new HashSet<int>();
                    foreach(AssociatedPropertyDef associatedPropertyDef in classType.AssociatedPropertyDefs)
                    {
                        ClassAssociatedPropertyDefs.Add(associatedPropertyDef.PropertyDef);
                    }

                    // Everything else is a candidate for the user name if it is not in use
                    if (classType.NamePropertyDef != FullNameProperty.ID &&
                        classType.NamePropertyDef != EmailProperty.ID &&
                        classType.NamePropertyDef != UserNameProperty.ID &&
                        classType.NamePropertyDef != UserGroupsProperty.ID &&
                        classType.NamePropertyDef != DisabledProperty.ID &&
                        classType.NamePropertyDef != DeletedProperty.ID &&
                        classType.NamePropertyDef != DomainProperty.ID)
                    {
                        // then we can use it for storage...
                        ClassAssociatedNamePropertyDef = classType.NamePropertyDef;
                        // The class name property becomes the login-name candidate only when it
                        // matches none of the seven configured property IDs; otherwise a single
                        // property would hold two roles.
                        ClassAssociatedNamePropertyDefDatatype = vault.PropertyDefOperations.GetPropertyDef(ClassAssociatedNamePropertyDef).DataType;
                    }
                    else
                    {
                        // then no class associated name property definition to return
                        ClassAssociatedNamePropertyDef = -1;
                        // Together, -1 and Uninitialized mean the name property is unavailable.
                        // Callers should check these values, not zero.
                        ClassAssociatedNamePropertyDefDatatype = MFDataType.MFDatatypeUninitialized;
                    }

                }

                // These checks sit outside the Class block, so they run even when Class is null.
                // An unresolved property yields Uninitialized instead of a lookup that would
                // throw.
                if (FullNameProperty.IsResolved)
                {
                    // Example: if FullNameProperty resolves to a multi-line text property, the
                    // datatype recorded here is MFDatatypeMultiLineText.
                    FullNamePropertyDefDatatype = vault.PropertyDefOperations.GetPropertyDef(FullNameProperty).DataType;
                }
                else
                {
                    FullNamePropertyDefDatatype = MFDataType.MFDatatypeUninitialized;
                }

                if (DomainProperty.IsResolved)
                {
                    DomainPropertyDefDatatype = vault.PropertyDefOperations.GetPropertyDef(DomainProperty).DataType;
                }
                else
                {
                    DomainPropertyDefDatatype = MFDataType.MFDatatypeUninitialized;
                }
            }
            catch (Exception ex)
            {
                // Validation fails only through this catch; no other path returns false.
                isValid = false;
                validationResult.ReportCustomFailure(this, TextResources.UserSynchronizationConfiguration, TextResources.UserSynchronizationInternalValidationError, ex.Message);
            }

            return isValid;
        }

        /// <summary>
        /// Makes ActiveSynchronization required only while the module's Enabled flag is set. JsPath
        /// applies the same rule in the editor, and IsRequired applies it on the server.
        /// </summary>
        private class RequireWhenModuleEnabledCondition : IConditionalRequirement
        {
            public string Description => TextResources.cRequireWhenEnabledCondition_Description;

            public string JsPath => ".parent{ ._children{ .key == 'Enabled' && .value == true } }";

            public bool IsRequired(object conf)
            {
                // The cast assumes the attribute is applied only to members of this configuration
                // type; any other object throws InvalidCastException.
                return ((UserSynchronizationConfiguration)conf).Enabled;
            }
        }

        /// <summary>
        /// Constructor. Set ObjectCreationEnabled to true by default
        /// </summary>
        public UserSynchronizationConfiguration() : base()
        {
            // Set in the constructor because the editor's DefaultValue on the attribute does not
            // assign the field. New instances therefore allow object creation and have no
            // background interval.
            this.ObjectCreationEnabled = true;
            // Zero means no background synchronization, as the property summary states.
            this.BackgroundSyncIntervalInMinutes = 0;
        }

        /// <summary>
        /// The TestMode editor is shown only when a TestMode key with a non-empty value already
        /// exists in the configuration, so it stays hidden in a normal setup.
        /// </summary>
        [DataContract]
        public class TestModeSettings
        {
            [DataMember(Order = 1)]
            [JsonConfEditor(DefaultValue = false, HelpText = "Indicates whether test mode is enabled.")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Valid range is 0 to 60 seconds. At 10, for example, processing 30 users adds about
            /// 300 seconds.
            /// </summary>
            [DataMember(Order = 2)]
            [JsonConfIntegerEditor(Min = 0, Max = 60, DefaultValue = 0, HelpText = "Delay, in seconds, to add to each user account or object being processed. Slows synchronization so the active task can be inspected or canceled more easily.")]
            public int Delay { get; set; }

            /// <summary>
            /// Forces the task's final result to this outcome, regardless of what processing
            /// actually produced.
            /// </summary>
            [DataMember(Order = 3)]
            [JsonConfEditor(Label = "Force Outcome", HelpText = "The outcome to force the task to complete with, to verify behavior " +
                " in difficult to simulate circumstances. Abort and Fail are primary test cases. ")]
            public TaskProcessingJobResult ForceOutcome { get; set; }
        }

        /// <summary>
        /// Shared timeout value. Its unit is not stated here.
        /// </summary>
        public const int SearchTimeout = 900;
    }
}
