using CyviRel.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// One named set of metadata structures to create. Every list starts empty rather than null, so
	/// callers can enumerate without null checks.
	/// </summary>
	public class DefaultStructure
	{
		/// <summary>
		/// UserGroups is not initialized here and stays null until deserialization or a caller
		/// assigns it.
		/// </summary>
		public DefaultStructure()
		{
			this.Name = "";
			// Each list starts empty so that a structure with no entries of a kind contributes
			// nothing instead of throwing on enumeration.
			this.Classes = new List<MFIdentifier>();
			this.ClassGroups = new List<MFIdentifier>();
			this.ObjectTypes = new List<MFIdentifier>();
			this.Valuelists = new List<MFIdentifier>();
			this.Workflows = new List<MFIdentifier>();
			this.States = new List<MFIdentifier>();
			this.Views = new List<MFIdentifier>();
			this.PropertyDefs = new List<MFIdentifier>();
			this.NamedACLs = new List<MFIdentifier>();
			this.Objects = new List<MFIdentifier>();
		}

		/// <summary>
		/// The class has no DataContract attribute while these members carry DataMember.
		/// </summary>
		[DataMember()]
		public string Name { get; set; }

		/// <summary>
		/// ConfigKey has no default and stays null when not supplied.
		/// </summary>
		[DataMember()]
		public string ConfigKey { get; set; }

		/// <summary>
		/// Classes that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFClass]
		public List<MFIdentifier> Classes { get; set; }

		/// <summary>
		/// Class Groups that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFClassGroup]
		public List<MFIdentifier> ClassGroups { get; set; }

		/// <summary>
		/// Object Types that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFObjType]
		public List<MFIdentifier> ObjectTypes { get; set; }

		/// <summary>
		/// Value Lists that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFValueList]
		public List<MFIdentifier> Valuelists { get; set; }

		/// <summary>
		/// Workflows that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFWorkflow]
		public List<MFIdentifier> Workflows { get; set; }
		/// <summary>
		/// States that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFState]
		public List<MFIdentifier> States { get; set; }
		/// <summary>
		/// Views that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFView]
		public List<MFIdentifier> Views { get; set; }

		/// <summary>
		/// Property Definitions that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFPropertyDef]
		public List<MFIdentifier> PropertyDefs { get; set; }

		/// <summary>
		/// Named Access Controls that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFNamedACL]
		public List<MFIdentifier> NamedACLs { get; set; }

		/// <summary>
		/// Objects that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFObject]
		public List<MFIdentifier> Objects { get; set; }
		
		/// <summary>
		/// User Groups that are installed with Create Default Structures operation.
		/// </summary>
		[DataMember()]
		[MFUserGroup]
		public List<MFIdentifier> UserGroups { get; set; }
	}

	/// <summary>
	/// The root class that contains the default structures.
	/// </summary>
	[DataContract(Namespace = "")]
	public class DefaultStructureConfiguration
		: ComplianceKitBasicConfiguration
	{
		/// <summary>
		/// Default Structures list
		/// </summary>
		[DataMember()]
		public List<DefaultStructure> DefaultStructures;

		/// <summary>
		/// Sets identity and validity in one call; validity goes through the protected IsValid that
		/// Valid() returns.
		/// </summary>
		public void Set(string configKey, bool enabled, bool valid)
		{
			ConfigurationId = configKey;
			Enabled = enabled;
			IsValid = valid;
		}
	}
}
