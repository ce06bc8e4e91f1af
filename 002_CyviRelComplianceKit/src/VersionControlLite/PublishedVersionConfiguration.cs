/*
 * Holds the settings for one published-version setup: the class, workflow and state the published
 * copy uses, whether publishing targets one object, several or both, the supersede and retire
 * transitions, and the lookup and listed properties that apply. Only members marked with
 * DataMember and an Order are part of the data contract. ObjType, CanHaveFiles and the two tuple
 * lists lack that mark, and ObjType and CanHaveFiles can only be set from inside this assembly.
 * The constructor sets the defaults a new instance starts from.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControlLite
{

	[DataContract]
	[JsonConfEditor(HelpTextResourceId = "VersionControlLite_cPublishedVersionConfiguration")]
	[MFWorkflow(RefMember = "Workflow", AllowEmpty = true)]
	public class PublishedVersionConfiguration
	{
		/// <summary>
		/// Public fields with no DataMember, so they are not part of the data contract; each entry
		/// pairs two integers, and both lists stay null because the constructor does not create
		/// them.
		/// </summary>
		public List<Tuple<int, int>> supersedeIDs;
		public List<Tuple<int, int>> retireIDs;

		[DataMember(Order = 1)]
		[MFClass(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedClass")]
		public MFIdentifier Class
		{
			get;
			set;
		}


		/// <summary>
		/// Not serialized; the constructor sets it to -1, and only code in this assembly can change
		/// it.
		/// </summary>
		public int ObjType
		{
			get;
			internal set;
		}

		public bool CanHaveFiles
		{
			get;
			internal set;
		}

		[DataMember(Order = 2)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedWorkflow")]
		public MFIdentifier Workflow
		{
			get;
			set;
		}

		[DataMember(Order = 3)]
		[MFState(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedState")]
		public MFIdentifier State
		{
			get;
			set;
		}

		[DataMember(Order = 4)]
		[JsonConfEditor(DefaultValue = PublishOptionType.SingleObject, HelpTextResourceId = "ConfigTextPublishedOption", Label = "Publish Options")]
		public PublishOptionType PublishOption
		{
			get;
			set;
		}

		/// <summary>
		/// The editor hides this flag when PublishOption is MultiObject, so it is offered only for
		/// the other publish options.
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor(DefaultValue = false, HelpTextResourceId = "ConfigTextPublishedPurge", Label = "Single Object Version Purge", Hidden = false, HideWhen = ".parent._children{.key=='PublishOption' && .value == 'MultiObject'}")]
		public bool SingleObjectVersionPurge
		{
			get;
			set;
		}
		

		/// <summary>
		/// Hidden in the editor by default and shown only when PublishOption is MultiObject or
		/// SingleAndMulti.
		/// </summary>
		[DataMember(Order = 7)]
		[MFStateTransition(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedSupersedeTransitions", Label = "Supersede Transitions", Hidden = true, ShowWhen = ".parent._children{.key=='PublishOption' && ( .value == 'MultiObject' || .value == 'SingleAndMulti' )}")]
		public List<MFIdentifier> SupersedeTransitions
		{
			get;
			set;
		}

		[DataMember(Order = 8)]
		[MFStateTransition(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedRetireTransitions", Label = "Retire Transitions")]
		public List<MFIdentifier> RetireTransitions
		{
			get;
			set;
		}

		/// <summary>
		/// The editor limits the choice to lookup-typed property definitions; the constructor gives
		/// it an empty identifier, so it is not null on a new instance.
		/// </summary>
		[DataMember(Order = 9)]
		[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup })]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedOriginalProperty", Label = "Original Property")]
		public MFIdentifier OriginalProperty
		{
			get;
			set;
		}

		[DataMember(Order = 10)]
		[MFPropertyDef(Datatypes = new MFDataType[] { MFDataType.MFDatatypeLookup })]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedPublishedFromProperty", Label = "Published From Property")]
		public MFIdentifier PublishedFromProperty
		{
			get;
			set;
		}

		/// <summary>
		/// Unlike the two lookup properties, these lists get no default in the constructor and stay
		/// null unless configured or assigned.
		/// </summary>
		[DataMember(Order = 11)]
		[MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedBlackListProperty", Label = "Black List Properties")]
		public List<MFIdentifier> BlackListProperties
		{
			get;
			set;
		}

		[DataMember(Order = 12)]
		[MFPropertyDef(AllowEmpty = true)]
		[JsonConfEditor(HelpTextResourceId = "ConfigTextPublishedWhiteListProperty", Label = "White List Properties")]
		public List<MFIdentifier> WhiteListProperties
		{
			get;
			set;
		}

		
		/// <summary>
		/// Starts as single-object publishing with ObjType -1 and files allowed, and with empty
		/// identifiers for the two lookup properties; Class, Workflow, State and all four lists are
		/// left null.
		/// </summary>
		public PublishedVersionConfiguration()
		{
			PublishOption = PublishOptionType.SingleObject;
			ObjType = -1;
			CanHaveFiles = true;
			OriginalProperty = new MFIdentifier();
			PublishedFromProperty = new MFIdentifier();
		}
	}
}
