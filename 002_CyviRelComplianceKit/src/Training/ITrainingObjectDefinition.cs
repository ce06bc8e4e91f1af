using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System.Collections.Generic;


namespace CyviRel.ComplianceKit.Training
{

    /// <summary>
    /// General purpose training object metadata definition
    /// </summary>
    public interface ITrainingObjectDefinition
    {
        /// <summary>
        /// The object type that this definition matches against.
        /// </summary>
        MFIdentifier ObjType { get; }

        /// <summary>
        /// The class that this definition matches against.
        /// </summary>
        MFIdentifier Class { get; }

        /// <summary>
        /// The property definitions belonging to this definition; the list may hold several.
        /// </summary>
        List<MFIdentifier> PropertyDef { get; }

        /// <summary>
        /// Any current training object type must resolve into a single unique property value. For example, a class
        /// becomes index property, while a class collection becomes collection property.
        /// </summary>
        MFIdentifier Current { get; }
 
        /// <summary>
        /// Is a given object version a match for this training object definition?
        /// </summary>
        bool IsMatch(ObjVerEx objVerEx);

        /// <summary>
        /// Retrieve a list of all classes.
        /// </summary>
        /// <param name="vault">Target vault link.</param>
        /// <returns>Zero or more class ids found.</returns>
        int[] GetClasses(Vault vault);

        /// <summary>
        /// Retrieve the most appropriate property definition.
        /// </summary>
        /// <param name="currentVault">Active vault.</param>
        /// <param name="targetObject">Optional target object to specialize by the actual object type.</param>
        /// <param name="targetClass">Optional class to specialize by the actual object type.</param>
        /// <returns>The generic best property definition for this operation.</returns>
        MFIdentifier GetBestPropertyDef(Vault currentVault, ObjVerEx targetObject = null, MFIdentifier targetClass = null);
    }
}
