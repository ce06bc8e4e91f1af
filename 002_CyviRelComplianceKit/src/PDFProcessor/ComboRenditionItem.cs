using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.DynamicList;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.ComplianceKit.Common.PropertyConditions;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CyviRelAPI;
using CyviRel.VAF;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// The object containing all the Rendition_Combo config children.
	/// </summary>
	[DataContract, JsonConfEditor(NameMember = "Name;Key"), DynamicListRoot(ListNames = new string[] { "pdf_renditionKeys" })]
	public class ComboRenditionItem
	{
		[DataMember(Order = 1), JsonConfEditor(IsRequired = true, HelpTextResourceId = "PDFConfigTextRenditionKey"), DynamicListMember(ListName = "pdf_renditionKeys")]
		public string Key { get; set; }

		[DataMember(Order = 2), JsonConfEditor(HelpTextResourceId = "PDFConfigTextRenditionName")]
		public string Name { get; set; }

		[DataMember(Order = 3), JsonConfEditor( HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pInplaceFileReplace" , Label = "Inplace File Replace")]
		public bool InplaceFileReplace { get; set; }

		// Zero is the empty default, allowed by AllowEmpty.
		[DataMember(Order = 4), MFClass(AllowEmpty = true), JsonConfEditor(DefaultValue = 0, HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pOutputClass", Label = "Output Class")]
		public MFIdentifier OutputClass { get; set; }

		// Format string with two placeholders, filled in by code that reads this setting.
		[DataMember(Order = 5), JsonConfEditor(HelpTextResourceId = "PDFConfigTextRenditionNameFormat", DefaultValue = "{0}:{1}", Label = "Name Format")]
		public string NameFormat { get; set; }		

		[DataMember(Order = 6), JsonConfEditor(HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pEnabledTargets", Label = "Enabled Targets")]
		public List<Target> EnabledTargets { get; set; }

		[DataMember(Order = 7), JsonConfSearchConditionsJAEditor(HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pIgnoreConditions", Label = "Ignore Conditions")]
		public SearchConditionsJA IgnoreConditions { get; set; }

		// Shares order 7 with IgnoreConditions; any use of it is reported as an error.
		[DataMember(Order = 7), MFDeprecated(IsError = true, MessageResourceId = "PropertyConditionLegacyPropertyMessage"), Obsolete]
		public List<PropertyCondition> LegacyIgnoreConditions { get; set; } // Not shown on GUI.

		[DataMember(Order = 8), JsonConfEditor(DefaultValue = false, HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pExactVersion", Label = "Exact Version")]
		public bool ExactVersion { get; set; }

		[DataMember(Order = 9), JsonConfEditor(DefaultValue = false, HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pVisibleOnlyToCaller", Label = "Visibile Only to Caller")]
		public bool VisibleOnlyToCaller { get; set; }

		[DataMember(Order = 10), JsonConfEditor(IsRequired = true, HelpTextResourceId = "PdfProcessor_cComboRenditionItem_pParts", ChildName = "Part")]
		public List<DocumentPart> Parts { get; set; }
		

		// Defaults used when a configuration entry leaves these members out.
		public ComboRenditionItem()
		{
			this.Name = "Undefined";
			this.Key = "";
			this.OutputClass = 0;
			this.ExactVersion = false;
		}

		// Never returns null; each target has a non-null Class, Workflows and States after this.
		internal static List<Target> FillAndInitTargets(CyviRelAPI.Vault vault, List<Target> targets)
		{
			if (targets == null)
			{
				targets = new List<Target>();
			}

			foreach (var target in targets)
			{
				// Resolve ObjType
				target.ObjType.Resolve(vault, typeof(ObjType), false);

				// May have had no configured class - resolving a default empty MFIdentifier will resolve to "use anything"
				if (target.Class == null)
					target.Class = new MFIdentifier();
				// An empty identifier resolves to accept any class.
				target.Class.Resolve(vault, typeof(ObjectClass), false);

				// May have had no configured workflow (for example, a single workflow only, almost all classes will be like this)
				if (target.Workflows == null)
					target.Workflows = new List<MFIdentifier>();
				// Get rid of any useless entries. Resolve-interface gets stuck beyond bottom so need to use with ignoreIfUnresolved = true for similar effect.
				target.Workflows.RemoveAll(el => MFIdentifier.IsNullOrEmpty(el));
				// Resolving with ignoreIfUnresolved false can throw for an unknown workflow, so
				// empty entries are removed first.
				foreach (var wf in target.Workflows)
				{
					wf.Resolve(vault, typeof(Workflow), false);
				}

				// May have had no configured states (for example, a workflow with no states configured)
				if (target.States == null)
					target.States = new List<MFIdentifier>();
				// Get rid of any useless entries. Resolve-interface gets stuck beyond bottom so need to use with ignoreIfUnresolved = true for similar effect.
				target.States.RemoveAll(el => MFIdentifier.IsNullOrEmpty(el));
				// States follow the same rule: empties are removed, then each remaining entry must
				// resolve.
				foreach (var st in target.States)
				{
					st.Resolve(vault, typeof(State), false);
				}
			}
			return targets;
		}
	}
}
