/*
 * Configures one control action: its type, and the transitions and states it applies to, which are
 * picked from the workflow found four levels up the configuration tree. It also holds a level and
 * an automatic-commenting switch, both shown only for Version actions, and a list of property
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Extensions;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControlLite
{
	[DataContract]
	[PreviewableTextEditor (
		HelpTextResourceId = "VersionControlLite_cControlAction",
		NameMember = nameof(Type),
		PreviewTemplate = "{0}",
		PreviewSources = new[]{ "._children{ .key == 'Level' }" },
		PreviewUnsetTexts = new[]{ "" },
		PreviewValueFormats = new[]{ "Level: {0}" })]
	public class ControlAction
	{
		[DataMember(Order=1)]
		[JsonConfEditor (
			IsRequired=true,
			HelpTextResourceId = nameof(Resources.TextResources.ConfigTextActionType))]
		public ActionType Type
		{ get; set; }

		[DataMember(Order = 2)]
		[MFStateTransition (AllowEmpty = true)]
		[MFSubstructureReference (
			HelpTextResourceId = nameof(Resources.TextResources.ConfigTextActionTransitions),
			ChildFilterReferencePath = ".parent.parent.parent.parent._children{.key == 'workflow' }")]
		public List<MFIdentifier> Transitions
		{ get; set; }

		[DataMember(Order=3)]
		[MFState (AllowEmpty = true)]
		[MFSubstructureReference (
			HelpTextResourceId = nameof(Resources.TextResources.ConfigTextActionStates),
			ChildFilterReferencePath = ".parent.parent.parent.parent._children{.key == 'workflow' }")]
		public List<MFIdentifier> States
		{ get; set; }

		// Defaults to 1 both in the editor and in code, because the constructor raises the initial
		// 0 to at least 1.
		[DataMember(Order = 4)]
		[JsonConfEditor (
			HelpTextResourceId = nameof(Resources.TextResources.ConfigTextActionLevel),
			DefaultValue = 1,
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Type' && .value =='Version' }")]
		public int Level
		{ get; set; }

		// The initializer turns automatic commenting on by default, matching the editor default.
		[DataMember(Order = 5)]
		[JsonConfEditor (
			Label = "Use Automatic Commenting",
			HelpTextResourceId = nameof(Resources.TextResources.ConfigTextActionComment),
			DefaultValue = true,
			Hidden = true,
			ShowWhen = ".parent._children{.key == 'Type' && .value =='Version' }")]
		public bool UseComment { get; set; } = true;

		// Hidden in the editor; with no default value, it stays null until it is set.
		[DataMember(Order = 7)]
		[JsonConfEditor (
			Hidden = true)]
		public List<PropertyValueSetter> SetProperties
		{ get; set; }

		public ControlAction ()
		{
			// A new instance gets Level 1: the auto-property starts at 0, and Math.Max(1, 0) is 1.
			this.Level = Math.Max (1, Level);
		}
	}
}
