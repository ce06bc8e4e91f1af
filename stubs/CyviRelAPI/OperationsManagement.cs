// Stand-in for the document server's API (CyviRelAPI): content import and export of a structure
// package. The package is the stand-in's own format: a JSON file in the vault-file format (only its
// structure sections are read). Import merges the items (all, or those the selectors name) into the
// vault; preview writes what an import would do as XML; export writes the vault's structure as XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyviRelAPI
{
	[Flags]
	public enum MFImportContentFlag
	{
		MFImportContentFlagNone = 0,
		MFImportContentFlagImportXMLStructure = 1,
		MFImportContentFlagDontOverwriteStructureSourceItems = 2
	}

	[Flags]
	public enum MFExportContentFlag
	{
		MFExportContentFlagNone = 0
	}

	/// <summary>Names one structure item of a package: by GUID, alias or ID (in that order).</summary>
	public class MetadataStructureSelector
	{
		public string ID { get; set; } = "";
		public int StructureItemID { get; set; } = -1;
		public string StructureItemSemanticAlias { get; set; } = "";
		public string StructureItemGUID { get; set; } = "";
		public MFMetadataStructureItem StructureItemType { get; set; }
		public MFMetadataStructureSelectorFlags Flags { get; set; }
	}

	public class MetadataStructureSelectorClass : MetadataStructureSelector
	{
	}

	public class MetadataStructureSelectors : ApiCollection<MetadataStructureSelector>
	{
	}

	public class ImportContentJob
	{
		public string SourceLocation { get; set; } = "";
		public MFImportContentFlag Flags { get; set; }
		public bool ActivateAutomaticPermissionsForNewOrChangedDefinitions { get; set; }
		public bool DisableImportedExternalObjectTypeConnections { get; set; }
		public bool DisableImportedExternalUserGroups { get; set; }
		public bool DisableImportedVaultEventHandlers { get; set; }
		public bool IgnoreAutomaticPermissionsDefinedByObjects { get; set; }
		public bool ResetExportTimestamps { get; set; }
		public bool DisableCustomCodeInImportedPropertyDefinitions { get; set; }
		public bool DisableCustomCodeInImportedWorkflows { get; set; }
		public MetadataStructureSelectors MetadataStructureSelectors { get; set; } = new MetadataStructureSelectors();
	}

	public class ImportContentJobClass : ImportContentJob
	{
	}

	public class ExportStructureItem
	{
		public string StructureItemGUID { get; set; } = "";
		public int StructureItemID { get; set; } = -1;
		public MFMetadataStructureItem StructureItemType { get; set; }
	}

	public class ExportStructureItemClass : ExportStructureItem
	{
	}

	public class ExportStructureItems : ApiCollection<ExportStructureItem>
	{
	}

	public class ExportStructureItemsClass : ExportStructureItems
	{
	}

	public class ExportContentJob
	{
		public bool ExportContent { get; set; }
		public bool ExportStructureItems { get; set; }
		public MFExportContentFlag Flags { get; set; }
		public bool UseIgnoreChangesBefore { get; set; }
		public bool UseSearchConditions { get; set; }
		public bool IncludeValueListItemsWithStructure { get; set; }
		public ExportStructureItems StructureItems { get; set; } = new ExportStructureItems();
		public string TargetLocation { get; set; } = "";
	}

	public class ExportContentJobClass : ExportContentJob
	{
	}

	public class VaultManagementOperations : VaultOperationsBase
	{
		public VaultManagementOperations(Vault vault) : base(vault)
		{
		}

		public void ImportContent(ImportContentJob job)
		{
			this.Server.Run(() =>
			{
				this.Server.Log(this.UserID, 57, "ContentPackageImportStarted", 5, "System");
				var plan = this.Plan(job);
				this.Server.ApplyImport(plan);
				this.Server.MetadataStructureVersion++;
				this.Server.Log(this.UserID, 58, "ContentPackageImportCompleted", 5, "System");
			});
		}

		/// <summary>Writes to <paramref name="previewPath"/> what the import would do:
		/// &lt;preview&gt;&lt;item selector="" type="" id="" guid="" alias="" name="" action="create|update|skip"/&gt;...&lt;/preview&gt;.</summary>
		public void PreviewImportContent(ImportContentJob job, string previewPath)
		{
			var plan = this.Read(() => this.Plan(job));
			var sb = new StringBuilder();
			sb.Append($"<preview source=\"{SecurityElement.Escape(job.SourceLocation)}\">");
			foreach (var step in plan)
				sb.Append($"<item selector=\"{SecurityElement.Escape(step.Selector ?? "")}\" type=\"{step.Kind}\" id=\"{step.Item.ID}\" guid=\"{SecurityElement.Escape(step.Item.Guid)}\" alias=\"{SecurityElement.Escape(string.Join(";", step.Item.Aliases))}\" name=\"{SecurityElement.Escape(step.Item.Name)}\" action=\"{step.Action}\"/>");
			sb.Append("</preview>");
			System.IO.File.WriteAllText(previewPath, sb.ToString(), Encoding.UTF8);
		}

		/// <summary>Writes the vault's structure to metadata/structure.xml beside the target location (and
		/// an index.xml at the target location): one element per item with id, guid, name and aliases.</summary>
		public void ExportContent(ExportContentJob job)
		{
			string xml = this.Read(() => this.Server.StructureXml(job.StructureItems));
			string dir = Path.GetDirectoryName(Path.GetFullPath(job.TargetLocation));
			Directory.CreateDirectory(Path.Combine(dir, "metadata"));
			System.IO.File.WriteAllText(Path.Combine(dir, "metadata", "structure.xml"), xml, Encoding.UTF8);
			System.IO.File.WriteAllText(job.TargetLocation, "<content><structure location=\"metadata/structure.xml\"/></content>", Encoding.UTF8);
			this.Server.Run(() => this.Server.Log(this.UserID, 56, "ContentPackageExported", 5, "System"));
		}

		private List<ImportStep> Plan(ImportContentJob job)
		{
			var package = new Server();
			// The server takes a Windows path; on other systems the separators become the local ones.
			package.LoadStructure(JObject.Parse(System.IO.File.ReadAllText(job.SourceLocation.Replace('\\', Path.DirectorySeparatorChar))));
			return this.Server.PlanImport(package, job.MetadataStructureSelectors, job.Flags.HasFlag(MFImportContentFlag.MFImportContentFlagDontOverwriteStructureSourceItems));
		}
	}

	internal class ImportStep
	{
		public MFMetadataStructureItem Kind;
		public SItem Item;
		public SItem Existing;
		public string Selector;
		public string Action;
	}

	internal partial class Server
	{
		private IEnumerable<(MFMetadataStructureItem kind, SItem item)> AllItems()
		{
			foreach (var t in this.ObjTypes.Values)
				yield return (t.Real ? MFMetadataStructureItem.MFMetadataStructureItemObjectType : MFMetadataStructureItem.MFMetadataStructureItemValueList, t);
			foreach (var p in this.PropertyDefs.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, p);
			foreach (var c in this.Classes.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemClass, c);
			foreach (var g in this.ClassGroups.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemClassGroup, g);
			foreach (var w in this.Workflows.Values)
			{
				yield return (MFMetadataStructureItem.MFMetadataStructureItemWorkflow, w);
				foreach (var s in w.States)
					yield return (MFMetadataStructureItem.MFMetadataStructureItemState, s);
				foreach (var t in w.Transitions)
					yield return (MFMetadataStructureItem.MFMetadataStructureItemStateTransition, t);
			}
			foreach (var g in this.Groups.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemUserGroup, g);
			foreach (var n in this.NamedACLs.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemNamedAccessControlList, n);
			foreach (var v in this.Views.Values)
				yield return (MFMetadataStructureItem.MFMetadataStructureItemView, v);
		}

		private static bool SameKind(MFMetadataStructureItem a, MFMetadataStructureItem b) =>
			a == b || a == MFMetadataStructureItem.MFMetadataStructureItemAny || a == MFMetadataStructureItem.MFMetadataStructureItemAll || a == MFMetadataStructureItem.MFMetadataStructureItemUnknown
			|| (a == MFMetadataStructureItem.MFMetadataStructureItemLogicalWorkflowState && b == MFMetadataStructureItem.MFMetadataStructureItemState)
			|| (a == MFMetadataStructureItem.MFMetadataStructureItemObjectType && b == MFMetadataStructureItem.MFMetadataStructureItemValueList)
			|| (a == MFMetadataStructureItem.MFMetadataStructureItemValueList && b == MFMetadataStructureItem.MFMetadataStructureItemObjectType);

		private static bool SameGuid(string a, string b) => string.Equals((a ?? "").Trim('{', '}'), (b ?? "").Trim('{', '}'), StringComparison.OrdinalIgnoreCase);

		/// <summary>What importing the package would do: each package item (or each selected one) is
		/// created, updated, or skipped when it exists and existing items are not to be overwritten.</summary>
		public List<ImportStep> PlanImport(Server package, MetadataStructureSelectors selectors, bool dontOverwrite)
		{
			var mine = this.AllItems().ToList();
			var steps = new List<ImportStep>();
			foreach (var (kind, item) in package.AllItems())
			{
				string selector = null;
				if (selectors != null && selectors.Count > 0)
				{
					var sel = selectors.FirstOrDefault(s => SameKind(s.StructureItemType, kind) && (
						(!string.IsNullOrEmpty(s.StructureItemGUID) && SameGuid(s.StructureItemGUID, item.Guid))
						|| (string.IsNullOrEmpty(s.StructureItemGUID) && !string.IsNullOrEmpty(s.StructureItemSemanticAlias) && item.HasAlias(s.StructureItemSemanticAlias))
						|| (string.IsNullOrEmpty(s.StructureItemGUID) && string.IsNullOrEmpty(s.StructureItemSemanticAlias) && s.StructureItemID == item.ID)));
					if (sel == null)
						continue;
					selector = sel.ID;
				}
				var existing = mine.Where(m => SameKind(kind, m.kind)).Select(m => m.item)
					.FirstOrDefault(m => SameGuid(m.Guid, item.Guid) || item.Aliases.Any(a => m.HasAlias(a)));
				steps.Add(new ImportStep
				{
					Kind = kind,
					Item = item,
					Existing = existing,
					Selector = selector,
					Action = existing == null ? "create" : dontOverwrite ? "skip" : "update"
				});
			}
			return steps;
		}

		/// <summary>Applies an import plan: new items keep their package IDs where free (otherwise get new
		/// ones); references between package items follow the new IDs.</summary>
		public void ApplyImport(List<ImportStep> steps)
		{
			var maps = new Dictionary<MFMetadataStructureItem, Dictionary<int, int>>();
			Dictionary<int, int> Map(MFMetadataStructureItem k)
			{
				if (k == MFMetadataStructureItem.MFMetadataStructureItemValueList)
					k = MFMetadataStructureItem.MFMetadataStructureItemObjectType;
				return maps.TryGetValue(k, out var m) ? m : (maps[k] = new Dictionary<int, int>());
			}
			int Remap(MFMetadataStructureItem k, int id) => id >= 0 && Map(k).TryGetValue(id, out int n) ? n : id;
			int FreeID<T>(Dictionary<int, T> items, int wanted) => items.ContainsKey(wanted) ? Math.Max(wanted, items.Keys.DefaultIfEmpty(0).Max()) + 1 : wanted;
			int FreeStateID(IEnumerable<SItem> items, int wanted) { var ids = new HashSet<int>(items.Select(i => i.ID)); return ids.Contains(wanted) ? ids.DefaultIfEmpty(0).Max() + 1 : wanted; }

			// IDs first, so that references can be mapped.
			foreach (var s in steps)
			{
				int id;
				if (s.Existing != null)
					id = s.Existing.ID;
				else
				{
					switch (s.Kind)
					{
						case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
						case MFMetadataStructureItem.MFMetadataStructureItemValueList:
							id = FreeID(this.ObjTypes, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef:
							id = FreeID(this.PropertyDefs, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemClass:
							id = FreeID(this.Classes, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemClassGroup:
							id = FreeID(this.ClassGroups, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemWorkflow:
							id = FreeID(this.Workflows, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemState:
							id = FreeStateID(this.Workflows.Values.SelectMany(w => w.States), s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemStateTransition:
							id = FreeStateID(this.Workflows.Values.SelectMany(w => w.Transitions), s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemUserGroup:
							id = FreeID(this.Groups, s.Item.ID);
							break;
						case MFMetadataStructureItem.MFMetadataStructureItemNamedAccessControlList:
							id = FreeID(this.NamedACLs, s.Item.ID);
							break;
						default:
							id = FreeID(this.Views, s.Item.ID);
							break;
					}
				}
				Map(s.Kind)[s.Item.ID] = id;
			}

			foreach (var s in steps.Where(x => x.Action != "skip"))
			{
				int id = Remap(s.Kind, s.Item.ID);
				switch (s.Item)
				{
					case SObjType t:
						var nt = new SObjType { ID = id, Name = t.Name, NamePlural = t.NamePlural, Real = t.Real, CanHaveFiles = t.CanHaveFiles, External = t.External, OwnerType = Remap(MFMetadataStructureItem.MFMetadataStructureItemObjectType, t.OwnerType), DefaultPropertyDef = Remap(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, t.DefaultPropertyDef), Guid = t.Guid, Aliases = t.Aliases.ToList() };
						this.Keep(this.ObjTypes, id, nt);
						break;
					case SPropDef p:
						this.Keep(this.PropertyDefs, id, new SPropDef { ID = id, Name = p.Name, DataType = p.DataType, ValueList = Remap(MFMetadataStructureItem.MFMetadataStructureItemObjectType, p.ValueList), ObjectType = Remap(MFMetadataStructureItem.MFMetadataStructureItemObjectType, p.ObjectType), Searchable = p.Searchable, Automatic = p.Automatic, Guid = p.Guid, Aliases = p.Aliases.ToList() });
						break;
					case SClass c:
						this.Keep(this.Classes, id, new SClass
						{
							ID = id, Name = c.Name, ObjectType = Remap(MFMetadataStructureItem.MFMetadataStructureItemObjectType, c.ObjectType),
							NamePropertyDef = Remap(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, c.NamePropertyDef),
							Workflow = Remap(MFMetadataStructureItem.MFMetadataStructureItemWorkflow, c.Workflow), ForceWorkflow = c.ForceWorkflow,
							Properties = c.Properties.Select(a => new AssociatedPropertyDef { PropertyDef = Remap(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, a.PropertyDef), Required = a.Required }).ToList(),
							Guid = c.Guid, Aliases = c.Aliases.ToList()
						});
						break;
					case SClassGroup g:
						this.Keep(this.ClassGroups, id, new SClassGroup { ID = id, Name = g.Name, ObjectType = Remap(MFMetadataStructureItem.MFMetadataStructureItemObjectType, g.ObjectType), Members = g.Members.Select(m => Remap(MFMetadataStructureItem.MFMetadataStructureItemClass, m)).ToList(), Guid = g.Guid, Aliases = g.Aliases.ToList() });
						break;
					case SWorkflow w:
						var existingStates = this.Workflows.TryGetValue(id, out var ew) ? ew : null;
						this.Keep(this.Workflows, id, new SWorkflow { ID = id, Name = w.Name, ObjectClass = Remap(MFMetadataStructureItem.MFMetadataStructureItemClass, w.ObjectClass), Guid = w.Guid, Aliases = w.Aliases.ToList(), States = existingStates?.States ?? new List<SState>(), Transitions = existingStates?.Transitions ?? new List<STransition>() });
						break;
					case SState st:
						var sw = this.Workflow(Remap(MFMetadataStructureItem.MFMetadataStructureItemWorkflow, st.Workflow));
						var copy = sw.States.ToList();
						this.OnUndo(() => sw.States = copy);
						sw.States = sw.States.Where(x => x.ID != id).ToList();
						sw.States.Add(new SState { ID = id, Name = st.Name, Description = st.Description, Workflow = sw.ID, Guid = st.Guid, Aliases = st.Aliases.ToList() });
						break;
					case STransition tr:
						var tw = this.Workflow(Remap(MFMetadataStructureItem.MFMetadataStructureItemWorkflow, tr.Workflow));
						var tcopy = tw.Transitions.ToList();
						this.OnUndo(() => tw.Transitions = tcopy);
						tw.Transitions = tw.Transitions.Where(x => x.ID != id).ToList();
						tw.Transitions.Add(new STransition { ID = id, Name = tr.Name, Description = tr.Description, Workflow = tw.ID, From = Remap(MFMetadataStructureItem.MFMetadataStructureItemState, tr.From), To = Remap(MFMetadataStructureItem.MFMetadataStructureItemState, tr.To), SignatureRequired = tr.SignatureRequired, Meaning = tr.Meaning, Reason = tr.Reason, Guid = tr.Guid, Aliases = tr.Aliases.ToList() });
						break;
					case SGroup g:
						this.Keep(this.Groups, id, new SGroup { ID = id, Name = g.Name, Members = g.Members.Select(m => m < 0 ? -Remap(MFMetadataStructureItem.MFMetadataStructureItemUserGroup, -m) : m).ToList(), Guid = g.Guid, Aliases = g.Aliases.ToList() });
						break;
					case SNamedACL n:
						this.Keep(this.NamedACLs, id, new SNamedACL { ID = id, Name = n.Name, Acl = n.Acl.Clone(), Guid = n.Guid, Aliases = n.Aliases.ToList() });
						break;
					case SView v:
						this.Keep(this.Views, id, new SView { ID = id, Name = v.Name, Parent = Remap(MFMetadataStructureItem.MFMetadataStructureItemView, v.Parent), Common = v.Common, Guid = v.Guid, Aliases = v.Aliases.ToList() });
						break;
				}
			}
		}

		private void Keep<T>(Dictionary<int, T> items, int id, T item)
		{
			if (items.TryGetValue(id, out var old))
				this.OnUndo(() => items[id] = old);
			else
				this.OnUndo(() => items.Remove(id));
			items[id] = item;
		}

		/// <summary>The structure as XML: &lt;structure&gt;&lt;item type="" id="" guid="" name="" aliases=""/&gt;...&lt;/structure&gt;.</summary>
		public string StructureXml(ExportStructureItems wanted)
		{
			var sb = new StringBuilder("<structure>");
			foreach (var (kind, item) in this.AllItems())
			{
				if (wanted != null && wanted.Count > 0 && !wanted.Any(w => SameKind(w.StructureItemType, kind) && (w.StructureItemID < 0 || w.StructureItemID == item.ID) && (string.IsNullOrEmpty(w.StructureItemGUID) || SameGuid(w.StructureItemGUID, item.Guid))))
					continue;
				sb.Append($"<item type=\"{kind}\" id=\"{item.ID}\" guid=\"{SecurityElement.Escape(item.Guid)}\" name=\"{SecurityElement.Escape(item.Name)}\" aliases=\"{SecurityElement.Escape(string.Join(";", item.Aliases))}\"/>");
			}
			return sb.Append("</structure>").ToString();
		}
	}
}
