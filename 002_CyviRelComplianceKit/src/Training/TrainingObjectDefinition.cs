using CyviRel.VAF.Common;
using CyviRelAPI;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.Training
{
    using CyviRel.ComplianceKit.Common;
    using CyviRel.VAF.Configuration;
    using CyviRel.VAF.Configuration.Domain;
    using CyviRel.VAF.Configuration.Domain.Model;
    using System;
    using System.Linq;
    using Extensions = CyviRel.ComplianceKit.Common.Extensions;


    /// <summary>
    /// Defines an object type and additional requirements that the object must fulfill for the training program.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "")]
	[JsonConfEditor(NameMember = nameof(Class) + ";" + nameof(ObjType))]
	public class TrainingObjectDefinition: ITrainingObjectDefinition
	{
		/// <summary>
		/// The type of object.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 2)]
		[MFObjType(AllowEmpty=true)]
		[JsonConfEditor(HelpTextResourceId = "Training_cTrainingObjectDefinition_pObjType", Label="Object Type")]
		public virtual MFIdentifier ObjType { get; set; }
		/// <summary>
		/// The class of object.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 3)]
		[MFClass(AllowEmpty=true)]
		[MFSubstructureReference(FilterReferencePath = ".parent._children{.key == 'ObjType'}", HelpTextResourceId = "Training_cTrainingObjectDefinition_pClass")]
		public virtual MFIdentifier Class { get; set; }

		/// <summary>
		/// An array of accuracy controlling properties used to determine whether an item fulfills additional requirements.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 4)]
		[MFPropertyDef(Datatypes = new MFDataType[] {MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup})]
		[JsonConfEditor(HelpTextResourceId = "Training_cTrainingObjectDefinition_pPropertyDef")]
		public virtual List<MFIdentifier> PropertyDef { get; set; }

		/// <summary>
		/// The property definition used to determine whether an item has fulfilled the requirements of this definition.
		/// </summary>
		[System.Runtime.Serialization.DataMember(Order = 5)]
		[MFPropertyDef(Datatypes = new MFDataType[] {MFDataType.MFDatatypeBoolean})]
		[JsonConfEditor(HelpTextResourceId = "Training_cTrainingObjectDefinition_pCurrent")]
		public virtual MFIdentifier Current { get; set; }

		/// <summary>
		/// Indicates whether an object meets additional requirements for a training program.
		/// </summary>
		/// <param name="objVerEx">The object to check.</param>
		/// <returns>True, if the object is valid. Otherwise false.</returns>
		public virtual bool IsMatch(ObjVerEx objVerEx)
		{
			// An empty or unresolved ObjType or Class acts as a wildcard, so a definition with
			// neither matches any object.
			if (!ObjType.IsNullOrUnresolved() && !objVerEx.IsType(ObjType))
				return false;
			if (!Class.IsNullOrUnresolved() && !objVerEx.HasClass(Class))
				return false;
			return true;
		}

		/// <summary>
		/// Returns valid object classes for this training object definition.
		/// </summary>
		/// <param name="vault">The vault from which to resolve class ids.</param>
		/// <returns>A collection of object class ids. If <see cref="this.Class"/> is not null that id is returned in an array.
		/// Otherwise, the collection is all classes with object type ObjType.</returns>
		public virtual int[] GetClasses(Vault vault)
		{
			// Stays empty when neither Class nor ObjType resolves, so callers search no classes.
			int[] classes = new int[] { };
			if (Class.IsNullOrUnresolved())
			{
				if (ObjType.Resolve(vault, typeof(ObjType)).IsResolved)
					classes = vault.ClassOperations.GetObjectClasses(ObjType).Cast<ObjectClass>().Select(c => c.ID).ToArray();
			}
			else
				classes = new int[] { Class.Resolve(vault, typeof(ObjectClass)) };
			return classes;
		}

		/// <summary>
		/// Picks the first listed property the object actually has, then the first one the class
		/// associates, and otherwise falls back to the first configured entry. It returns null only
		/// when PropertyDef is empty.
		/// </summary>
		public MFIdentifier GetBestPropertyDef(Vault currentVault, ObjVerEx targetObject = null, MFIdentifier targetClass = null)
		{
			if (targetObject != null)
			{
				foreach (MFIdentifier pdDef in PropertyDef)
				{
					if (targetObject.HasProperty(pdDef))
						return pdDef;
				}
			}

			if (!targetClass.IsNullOrUnresolved())
			{
				foreach (MFIdentifier pdDef in PropertyDef)
				{
					// The class is looked up again for each candidate property, and list order
					// decides which property wins.
					foreach (AssociatedPropertyDef assPropDef in currentVault.ClassOperations.GetObjectClass(targetClass.ID).AssociatedPropertyDefs)
					{
						if (assPropDef.PropertyDef == pdDef.ID)
						{
							return pdDef;
						}
					}
				}
			}

			return (PropertyDef.Count > 0)
				? PropertyDef[0]
				: null
			;
		}

        public virtual bool IsValid(Vault v, IConfiguration config, ValidationResultBase validationResult,
            bool validatePropertyDefArray = true, bool validatePropertyDefType = true)
        {
            var valid = true;
            
            // At least one of Class or ObjType is required; without both nothing further can be
            // checked.
            if (Class.IsNullOrUnresolved() && ObjType.IsNullOrUnresolved())
            {
                validationResult.MissingValue(config, nameof(Class), true, true, "");
                validationResult.MissingValue(config, nameof(ObjType), true, true, "");

                return false;
            }

            if (!Class.IsNullOrUnresolved() && !ObjType.IsNullOrUnresolved())
            {
                var objectClass = v.ClassOperations.GetObjectClass(Class.ID);
                // A document collection definition expects its class to belong to the Document
                // object type, not the collection type.
                if (ObjType.ID == (int) MFBuiltInObjectType.MFBuiltInObjectTypeDocumentCollection)
                {
                    if (objectClass.ObjectType != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument)
                    {
                        validationResult.ClassWrongObjType(config, Class, new MFIdentifier((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument), true, true);
                        valid = false;
                    }
                }
                else if (ObjType.ID != objectClass.ObjectType)
                {
                    validationResult.ClassWrongObjType(config, Class, ObjType, true, true);
                    valid = false;
                }
            }
            
            if (validatePropertyDefArray)
            {
                if(PropertyDef.IsNullOrEmpty())
                {
                    validationResult.MissingValue(config, nameof(PropertyDef), true, true,  GetType().Name);
                    valid = false;
                } 
                else if(validatePropertyDefType)
                {
                    // When ObjType is empty, Class must be set because of the first check, so the
                    // type comes from the class.
                    var objType = ObjType.IsNullOrUnresolved()
                        ? ((ObjectClass)v.ClassOperations.GetObjectClass(Class.ID)).ObjectType
                        : ObjType.ID;

                    foreach (var pdid in PropertyDef)
                    {
                        if (pdid.IsNullOrUnresolved() == false)
                        {
                            var propertyDef = ((PropertyDef)v.PropertyDefOperations.GetPropertyDef(pdid.ID));
                            // Each lookup property has to point at the value list of the defined
                            // object type; unresolved entries are skipped.
                            if (propertyDef.ValueList != (int)objType)
                            {
                                validationResult.PropertyDefWrongObjType(config, pdid, objType, true, true);
                                valid = false;
                            }
                        }
                    }
                } 
            }
            
            return valid;
        }


    }
}
