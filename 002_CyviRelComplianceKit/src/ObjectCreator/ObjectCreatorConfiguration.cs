/*
 * Holds the object creator's settings as a data contract: create rules, copy rules, panel groups
 * and custom icons are written in the set Order, and each carries a label and help text for the
 * configuration editor. Two nullable switches are kept but hidden from the editor.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.ObjectCreator
{
    [DataContract(Namespace="")]
	public class ObjectCreatorConfiguration : ComplianceKitBasicConfiguration
	{
		[DataMember(Order=2)]
		[JsonConfEditor(Label = "Create Rules", ChildName = "Create Rule", HelpTextResourceId = "ObjectCreator_pCreateRules")]
		public List<AnyCreateRule> CreateRules { get; set; }

		[DataMember(Order=3)]
		[JsonConfEditor(Label = "Copy Rules", ChildName = "Copy Rule", HelpTextResourceId = "ObjectCreator_pCopyRules")]
		public List<AnyCopyRule> CopyRules { get; set; }

		/// <summary>
		/// Rules has no DataMember attribute, so data contract serialization neither writes nor
		/// reads it.
		/// </summary>
		public List<AnyCreateRule> Rules { get; set; }

		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "Panel Groups", ChildName = "Panel Group", HelpTextResourceId = "ObjectCreator_pPanelGroups")]
		[DynamicListRoot(ListNames = new string[] { "oc_panelGroups" })]
		public List<ObjectCreatorGroup> PanelGroups { get; set; }

		/// <summary>
		/// Unlike the other three lists, CustomIcons gets no empty list in the constructor, so it
		/// stays null until set.
		/// </summary>
		[DataMember(Order = 5)]
		[JsonConfEditor( Label = "Custom Icons", ChildName = "Icon", HelpText = "Custom icon definitions." )]
        [DynamicListRoot(ListNames = new string[] { "oc_svgIcons" })]
        public List<CustomIconDefinition> CustomIcons { get; set; }

        // Optimization of button updating.
		[DataMember]
        [JsonConfEditor(Hidden = true)]
        public bool? UseButtonOptimization { get; set; }

		[DataMember]
		[JsonConfEditor(Hidden = true)]
        public bool? Debug { get; set; }


		/// <summary>
		/// Starts each rule and group list empty, so a new configuration can be enumerated without
		/// null checks.
		/// </summary>
		public ObjectCreatorConfiguration()
		{
			CreateRules = new List<AnyCreateRule>();
			CopyRules = new List<AnyCopyRule>();
			Rules = new List<AnyCreateRule>();
			PanelGroups = new List<ObjectCreatorGroup>();
		}
	}
}
