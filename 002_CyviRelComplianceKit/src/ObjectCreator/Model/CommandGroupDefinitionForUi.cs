/*
 * Projects an ObjectCreatorGroup configuration entry into the flat, integer-valued shape sent to
 * the UI. It translates the title, casts each enum setting to int and applies fallbacks for unset
 * values.
 */
using CyviRel.ComplianceKit.ObjectCreator.Enum;
using CyviRel.ComplianceKit.ObjectCreator.Model;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    [DataContract]
    public class CommandGroupDefinitionForUi
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public int MenuLocation { get; set; }
        [DataMember]
        public int TaskPaneGroup { get; set; }
        [DataMember]
        public long OrderPriority { get; set; } = 0;
        [DataMember( EmitDefaultValue = false )]
        public object Icon { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public int TaskBarGroup { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public int TaskBarPosition { get; set; }
        [DataMember( EmitDefaultValue = false )]
        public int VnextMenuLocation { get; set; }

        public CommandGroupDefinitionForUi()
        {
        }

        public CommandGroupDefinitionForUi( ObjectCreatorGroup group )
        {
            // A null Title becomes an empty string rather than null.
            this.Title = group.Title != null ? group.Title.GetTranslatedText() : "";
            // A MenuLocation of 0 counts as unset and becomes 21; any other value is cast
            // unchanged.
            this.MenuLocation = group.MenuLocation != 0 ? (int)group.MenuLocation : 21;
            // A null VnextMenuLocation falls back to ObjectOperations before the cast.
            this.VnextMenuLocation = (int)group.VnextMenuLocation.GetValueOrDefault( VnextContextMenuLocation.ObjectOperations );
            this.TaskPaneGroup = (int)group.TaskPaneGroup;
            this.OrderPriority = group.OrderPriority;
            this.Icon = group.Icon?.Value;

            this.TaskBarGroup = (int)group.TaskBarGroup;
            // TaskBarPosition is copied only when TaskBarGroup is 0. Otherwise it stays 0 and,
            // like a zero TaskBarGroup, is omitted from the output.
            if ( this.TaskBarGroup == 0)
            {
                this.TaskBarPosition = group.TaskBarPosition;
            }
        }
    }
}
