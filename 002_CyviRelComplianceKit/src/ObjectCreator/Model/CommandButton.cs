/*
 * Describes one configurable command button: its panel group, title, context menu placement, order
 * priority, and two icons, one for classic clients and one for newer clients. The classic icon is
 * stored as three alternative fields. IconType picks the live one, and the editor shows only that
 * one. IconFile folds these fields into one value and unfolds a value back into them.
 * ModernIconFile prefers the explicit Icon and otherwise falls back on the classic choice,
 * translated through a fixed map. Neither computed property is a data member, so only the stored
 * fields belong to the data contract.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRel.VAF.Configuration.JsonEditor;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    public class CommandButton
    {

        /// <summary>
        /// The editor offers choices taken from the dynamic list named oc_panelGroups.
        /// </summary>
        [DataMember(Order = 1), DynamicListSubscriber( ListName = "oc_panelGroups"), JsonConfEditor(TypeEditor = "options", HelpTextResourceId = "ObjectCreator_cCommand_pGroupKey", Label = "Panel Group Key")]
        public String GroupKey { get; set; }


        [DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCommand_pTitle")]
        public TranslatableContent Title { get; set; }

        [DataMember(Order = 3), JsonConfEditor(Label = "Context Menu Location", HelpText = "When specified, the command will be visible at the top level of the context menu, outside of its group, in the selected location.\n\nIf empty or set to \"None\" the command will be shown inside of its group.\n\nDoes not affect behavior in classic clients.", DefaultValue = Enum.VnextContextMenuLocation.None)]
        public Enum.VnextContextMenuLocation ContextMenuLocation { get; set; }

        [DataMember(Order = 4), JsonConfEditor(Label = "Icon", HelpText = "Defines the icon to display for this command in newer clients.\n\nDoes not affect the icon displayed for the command in classic clients.")]
        public Enum.IconReference Icon { get; set; }

        [DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCommand_pIconType", Label = "Classic Icon Type")]
        public Enum.IconType IconType { get; set; }

        /// <summary>
        /// Shown only while IconType is DefaultIcon; ComplianceIcon and IconFilePath below are
        /// shown the same way for Compliance and Custom, and all three share Order 6 with
        /// OrderPriority.
        /// </summary>
        [DataMember(Order = 6), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCommand_pDefaultIcon", Label = "Classic Default Icon", Hidden = true, ShowWhen = ".parent._children{.key == 'IconType' && .value == 'DefaultIcon' }")]
        public Enum.DefaultIcon DefaultIcon { get; set; }

        [DataMember(Order = 6), JsonConfEditor(HelpTextResourceId = "ObjectCreator_cCommand_pComplianceIcon", Label = "Classic Compliance Kit Icon", Hidden = true, ShowWhen = ".parent._children{.key == 'IconType' && .value == 'Compliance' }")]
        public Enum.ComplianceIcon ComplianceIcon { get; set; }

        [DataMember(Order = 6), JsonConfEditor(TypeEditor = "string", HelpTextResourceId = "ObjectCreator_cCommand_pIconFilePath", Label = "Classic Icon File Path", Hidden = true, ShowWhen = ".parent._children{.key == 'IconType' && .value == 'Custom' }")]
        public String IconFilePath { get; set; }

        /// <summary>
        /// Gives an int for a default icon, a relative path of the form Icons/&lt;name&gt;.ico for
        /// a compliance icon, the stored path for a custom icon, and null for any other IconType.
        /// </summary>
        public object IconFile
        {
            get
            {
                if (this.IconType == Enum.IconType.DefaultIcon)
                    return (int)this.DefaultIcon;
                if (this.IconType== Enum.IconType.Compliance)
                    return "Icons/" + this.ComplianceIcon.ToString() + ".ico";
                if (this.IconType == Enum.IconType.Custom)
                    return this.IconFilePath;

                return null;
            }
            // An int or numeric string selects a default icon by that number, so 7 and "7" both
            // give IconType DefaultIcon with DefaultIcon cast from 7. Any other string becomes a
            // custom path, and null or any other type sets None. Fields for the other icon kinds
            // keep their old values, and a compliance path read from the getter comes back here as
            // Custom.
            set
            {
                int iconValue = 0;

                if (value is int)
                {
                    iconValue = (int)value;
                }

                if (value is int || (value is string && int.TryParse(value as string, out iconValue)))
                {
                    this.IconType = Enum.IconType.DefaultIcon;
                    this.DefaultIcon = (Enum.DefaultIcon)iconValue;
                }
                else if (value is string)
                {
                    this.IconType = Enum.IconType.Custom;
                    this.IconFilePath = value as String;
                }
                else
                    this.IconType = Enum.IconType.None;
            }
        }

        /// <summary>
        /// A DefaultIcon without an entry here yields no modern icon.
        /// </summary>
        private static readonly Dictionary<Enum.DefaultIcon, Enum.BuiltInIcon> iconMap = new Dictionary<Enum.DefaultIcon, Enum.BuiltInIcon>
        {
            { Enum.DefaultIcon.DefaultIcon_CheckOut, Enum.BuiltInIcon.CheckOut },
            { Enum.DefaultIcon.DefaultIcon_CheckIn, Enum.BuiltInIcon.CheckIn },
            { Enum.DefaultIcon.DefaultIcon_UndoCheckOut, Enum.BuiltInIcon.Undo },
            { Enum.DefaultIcon.DefaultIcon_History, Enum.BuiltInIcon.History },
            { Enum.DefaultIcon.DefaultIcon_Properties, Enum.BuiltInIcon.Property },
            { Enum.DefaultIcon.DefaultIcon_MakeCopy, Enum.BuiltInIcon.MakeCopy },
            { Enum.DefaultIcon.DefaultIcon_View, Enum.BuiltInIcon.View },
            { Enum.DefaultIcon.DefaultIcon_Workflow, Enum.BuiltInIcon.Workflow },
            { Enum.DefaultIcon.DefaultIcon_MarkComplete, Enum.BuiltInIcon.MarkComplete },
            { Enum.DefaultIcon.DefaultIcon_TraditionalFolder, Enum.BuiltInIcon.TraditionalFolder },
            { Enum.DefaultIcon.DefaultIcon_File, Enum.BuiltInIcon.DefaultFile },
            { Enum.DefaultIcon.DefaultIcon_Collection, Enum.BuiltInIcon.DocumentCollection },
            { Enum.DefaultIcon.DefaultIcon_ChangeState, Enum.BuiltInIcon.ChangeState },
        };

        /// <summary>
        /// Checked in order: a non-null Icon.Value wins, then a compliance icon gives its
        /// Icons/&lt;name&gt;.ico path, then a mapped default icon gives its built-in icon as an
        /// int, e.g. DefaultIcon_CheckIn gives (int)BuiltInIcon.CheckIn. Custom paths, unmapped
        /// default icons and None give null.
        /// </summary>
        public object ModernIconFile  {
            get {
                if(this.Icon?.Value != null)
                {
                    return this.Icon.Value; 
                }
                if (this.IconType == Enum.IconType.Compliance)
                {
                    return "Icons/" + this.ComplianceIcon.ToString() + ".ico";
                }
                if (this.IconType == Enum.IconType.DefaultIcon && iconMap.TryGetValue(this.DefaultIcon, out var builtIn))
                {
                    return (int)builtIn;
                }

                return null;
            }
                
        }

        [DataMember(Order = 6), JsonConfIntegerEditor( HelpTextResourceId = "ObjectCreator_cCommand_pOrderPriority", Label = "Order Priority")]
        public long OrderPriority { get; set; }
    }
}
