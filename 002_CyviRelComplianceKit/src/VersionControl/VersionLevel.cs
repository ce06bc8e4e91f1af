/*
 * Describes one level of a versioning scheme: the property that stores the level's value, its
 * starting value, a workflow, and an optional collection class and initial value source. The
 * scheme reads each level's property to build a version and compares levels through Incrementor.
 * The scheme also sets SynchronizeBranches from its own synchronization level.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Extensions;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControl
{
	[Serializable, DataContract]
	[JsonConfEditor(
		HelpTextResourceId = "VersionControl_cVersionLevel")]
	public class VersionLevel
	{
		[DataMember(Order = 1)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionLevel_pName")]
		public string Name
		{ get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(
			TypeEditor = "multiLineString",
			HelpTextResourceId = "VersionControl_cVersionLevel_pDescription")]
		public string Description
		{ get; set; }

		[DataMember(Order = 3)]
		[JsonConfEditor(
			IsRequired = true,
			HelpTextResourceId = "VersionControl_cVersionLevel_pAction")]
		public TranslatableContent Action
		{ get; set; }

		[DataMember(Order = 4)]
		[MFPropertyDef(
			Datatypes = new [] { MFDataType.MFDatatypeText, MFDataType.MFDatatypeInteger },
			ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocument)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionLevel_pPropertyDef")]
		public MFIdentifier PropertyDef
		{ get; set; }

		/// <summary>
		/// Typed as object so that numbers and text are both accepted; its ToString text decides
		/// which kind of incrementor is used.
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor(
			TypeEditor = "string",
			HelpTextResourceId = "VersionControl_cVersionLevel_pInitialValue",
			Label = "Initial Value")]
		public object InitialValue
		{ get; set; }

		[DataMember(Order = 6)]
		[MFWorkflow]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionLevel_pWorkflow")]
		public MFIdentifier Workflow
		{ get; set; }

		/// <summary>
		/// Has no DataMember, so it is not serialized; VersioningScheme recomputes it whenever its
		/// levels or synchronization level are set.
		/// </summary>
		public bool SynchronizeBranches
		{ get; set; }

		[DataMember(Order = 7, EmitDefaultValue = false)]
		[MFClass (AllowEmpty = true)]
		[JsonConfEditor(
			HelpTextResourceId = "VersionControl_cVersionLevel_pVersionCollectionClass",
			Label = "Version Collection Class")]
		public MFIdentifier VersionCollectionClass
		{ get; set; }

		[DataMember(Order = 8)]
		[MFPropertyDef (AllowEmpty = true)]
		[JsonConfEditor(
			Label = "Initial Value Source")]
		public MFIdentifier InitialValueSource
		{ get; set; }

		public IVersionIncrementingBehavior Incrementor
		{
			// A new behavior is built on every read from InitialValue's text; for example, the
			// default 1 becomes "1" and so gives the integer behavior.
			get { return VersionIncrementingBehavior.Factory(InitialValue.ToString ()); }
		}

		internal Dictionary<string, string> OptionsByDeprecatedOption = new Dictionary<string, string> { };

		public VersionLevel ()
		{
			InitialValue = 1;
			SynchronizeBranches = false;
		}
	}
}
