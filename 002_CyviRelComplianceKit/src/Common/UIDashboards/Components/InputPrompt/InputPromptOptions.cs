/*
 * Holds the settings for an HTML input prompt, nests the Input and Button contracts, and can
 * flatten itself into a plain string-keyed dictionary through a JSON round trip with
 * Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.Common.UIDashboards.Components.InputPrompt
{
    /// <summary>
    /// HTML input prompt options
    /// </summary>
    [Serializable]
    [DataContract]
    public class InputPromptOptions
    {
        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "dimensions")]
        public Size Dimensions { get; set; }

        [DataMember(Name = "resizable")]
        public bool Resizable { get; set; }

        [DataMember(Name = "linkImports")]
        public List<String> LinkImports { get; set; }

        [DataMember(Name = "scriptImports")]
        public List<String> ScriptImports { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "input")]
        public Input Input { get; set; }

        [DataMember(Name = "buttons")]
        public IEnumerable<Button> Buttons { get; set; }

        [DataMember(Name = "uiStrings")]
        public Dictionary<string, string> UiStrings { get; set; }


        public Dictionary<String, Object> ToDictionary()
        {
            // Json.NET honours the DataContract names here, so the keys come out as title, buttons
            // and so on. Nested objects such as input come back as JObject and lists as JArray,
            // not as their original types.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, Object>>(
                Newtonsoft.Json.JsonConvert.SerializeObject(this));
        }
    }
}
