/*
 * Configuration for a command group: its key, title and icon, and where it appears in context
 * menus, the Task Bar and the Task Pane of newer and classic clients. Editor attributes hide
 * fields that matter only for some choices; for example, the title and order priority appear only
 * when no Task Pane group is set. TaskBarPosition folds priority and location into one sort value.
 * GroupTitle forwards older configuration into Title.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRel.ComplianceKit.ObjectCreator.Enum;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    [JsonConfEditor(NameMember = nameof(Key))]
    public class ObjectCreatorGroup
    {
		/// <summary>
		/// Required, and cleared when a group is copied in the editor.
		/// </summary>
		[DataMember(Order = 1)]
		[DynamicListMember(ListName = "oc_panelGroups")]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cPanelGroup_pKey", ClearOnCopy = true, IsRequired = true)]
        public string Key { get; set; }

		[DataMember(Order = 2)]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cPanelGroup_pTitle", Hidden = true, ShowWhen = ".parent._children{.key=='TaskPaneGroup' && ( ! .value || .value == 'Undefined' )} " )]
		public TranslatableContent Title { get; set; }

		[DataMember(Order = 3)]
		[JsonConfEditor(Label = "Icon", HelpText = "The icon to use for the group in the Task Bar or menus of newer clients.\n\nGroup icons are not supported in classic clients.")]
		public IconReference Icon { get; set; }

		[DataMember(Order = 4)]
		[JsonConfEditor(Label = "Context Menu Location", HelpText = "Controls where the group's sub-menu appears in the context menu.\n\nIf set to \"None\" no sub-menu will be created for the group in the context menu.\n\nDoes not affect behavior in classic clients.", DefaultValue = VnextContextMenuLocation.ObjectOperations)]
		public VnextContextMenuLocation? VnextMenuLocation { get; set; } = null;

		[DataMember(Order = 5)]
		[JsonConfEditor(Label = "Task Bar Group", HelpText = "Specifies how the group behaves in the Task Bar of newer clients.\n\nWhen a value of \"Custom\" is specifed a custom Task Bar group will be created and contain all the group's commands.\n\nWhen a value of \"None\" is specifed the group and its commands will not be shown in the Task Bar\n\nWhen a built-in Task Bar group is selected, the Object Creator group's commands will be placed inside of it.\n\n", DefaultValue = TaskBarGroup.Custom)]
		public TaskBarGroup TaskBarGroup { get; set; }

		/// <summary>
		/// Shown only when the Task Bar group is unset or Custom; it defaults to Last both in code
		/// and in the editor.
		/// </summary>
		[DataMember(Order = 6)]
		[JsonConfEditor(Label = "Task Bar Location", HelpText = "The custom Task Bar group will be placed after the built-in group selected.", Hidden = true, ShowWhen = ".parent._children{.key=='TaskBarGroup' && ( ! .value || .value == 'Custom' )} ", DefaultValue = TaskBarGroupLocation.Last)]
		public TaskBarGroupLocation? TaskBarLocation { get; set; } = TaskBarGroupLocation.Last;

		[DataMember(Order = 6)]
		[JsonConfIntegerEditor(Label = "Task Bar Priority", HelpText = "The priority of the custom Task Bar group amongst other groups in the same location. Lower priority groups are shown first.", Hidden = true, ShowWhen = ".parent._children{.key=='TaskBarGroup' && ( ! .value || .value == 'Custom' )} ", DefaultValue = 500, Min = 0, Max = 1000)]
		public int? TaskBarPriority { get; set; }

		/// <summary>
		/// Priority is scaled by 1000 and the location's enum value is added, so priority dominates
		/// while location breaks ties. With both unset, priority 500 gives 500000 plus the value of
		/// Last. Priority 20 with a location valued 3 gives 20003.
		/// </summary>
		[IgnoreDataMember]
		public int TaskBarPosition => (TaskBarPriority ?? 500) * 1000 + (int)(TaskBarLocation ?? TaskBarGroupLocation.Last);

		[DataMember(Order = 10)]
		[JsonConfEditor(DefaultValue = ContextMenuLocation.Top, HelpTextResourceId = "ObjectCreator_cPanelGroup_pMenuLocation", Label = "Classic Context Menu Location")]
        public ContextMenuLocation MenuLocation { get; set; }

		[DataMember(Order = 11)]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cPanelGroup_pTaskPaneGroup", 
            DefaultValue = TaskPaneGroupEnum.Undefined, Label = "Task Pane Group")]
        public TaskPaneGroupEnum TaskPaneGroup { get; set; }

		[DataMember(Order = 12)]
		[JsonConfEditor(HelpTextResourceId = "ObjectCreator_cPanelGroup_pOrderPriority", Label = "Task Pane Order Priority", Hidden = true, ShowWhen = ".parent._children{.key=='TaskPaneGroup' && ( ! .value || .value == 'Undefined' )} ")]
        public long OrderPriority { get; set; }

		[DataMember(Order = 99)]
		[MFDeprecated(Replacement = nameof(Title))]
		public TranslatableContent GroupTitle {
			get => null;
			set => Title = value;
		}
	}
}
