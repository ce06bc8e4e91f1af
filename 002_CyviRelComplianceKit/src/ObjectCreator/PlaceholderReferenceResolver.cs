/*
 * Rewrites a placeholder template string so that property and object type references written as
 * text become numeric alias references. The string is parsed into a node tree, which is then
 * rebuilt node by node into a fresh template that shares the original vault and settings. Static
 * text is copied unchanged, and each placeholder level is re-created with a resolved command
 * handler.
 */
using CyviRel.VAF.Placeholders;
using System;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Placeholders.Commands;
using CyviRel.VAF.Configuration.Placeholders;

namespace CyviRel.ComplianceKit.ObjectCreator
{
	public class PlaceholderReferenceResolver
	{
		public string ResolveReferences(CyviRelAPI.Vault vault, PlaceholderTemplateSettings templateSettings, string templateStr)
		{
			// Parsing relies on the supplied settings and vault; the returned string is the
			// rebuilt tree's text, not the input.
			PlaceholderTemplate templatenodes = new PlaceholderTemplate(vault, templateStr, templateSettings);
			var newTemplate = CopyPlaceholderTemplate(templatenodes);

			return newTemplate.Text;
		}

		private PlaceholderTemplate CopyPlaceholderTemplate(PlaceholderTemplate templateNode)
		{
			// Starting from an empty string gives a template with no children, so only the nodes
			// appended below end up in the result.
			var newNode = new PlaceholderTemplate(templateNode.Vault, "", templateNode.Settings);
			foreach (PlaceholderTemplateNode child in templateNode.Children)
			{
				if (child.Type == PlaceholderNodeType.StaticText)
				{
					CopyText(child as StaticPlaceholderText, newNode);
				}
				else if (child.Type == PlaceholderNodeType.Placeholder)
				{
					CopyPlaceholder(child as Placeholder, newNode);
				}
				else
				{
					// Templates may hold only static text and placeholders at the top level; any
					// other node type aborts the whole resolution.
					throw new NotSupportedException($"Unsupported child node type: {child.Type}");
				}
			}
			return newNode;
		}

		public StaticPlaceholderText CopyText(StaticPlaceholderText textNode, PlaceholderTemplateNode parentNode)
		{
			StaticPlaceholderText newStaticText = new StaticPlaceholderText(parentNode, textNode.Text);
			parentNode.AppendChild(newStaticText);
			return newStaticText;
		}

		public Placeholder CopyPlaceholder(Placeholder placeholderNode, PlaceholderTemplateNode parentNode)
		{
			Placeholder newPlaceholder = new Placeholder(parentNode);
			parentNode.AppendChild(newPlaceholder);
			foreach (PlaceholderTemplateNode child in placeholderNode.Children)
			{
				if (child.Type == PlaceholderNodeType.Level)
				{
					CopyLevel(child as PlaceholderLevel, newPlaceholder);
				}
				else
				{
					throw new NotSupportedException($"Unsupported child node type: {child.Type}");
				}
			}
			return newPlaceholder;
		}

		public PlaceholderLevel CopyLevel(PlaceholderLevel level, Placeholder parent)
		{
			PlaceholderCommandHandler handler;
			// The handler is looked up by command name, and an unregistered command falls back to
			// UnknownPlaceholder instead of failing.
			if (parent.Settings.CommandProviders.TryGetValue(level.Command, out var found))
			{
				handler = found.GetHandler();
			}
			else
			{
				handler = new UnknownPlaceholder();
			}

			var type = level.LevelType;
			var command = level.Command;
			var parameter = level.Parameter;
			if (type == PlaceholderLevelType.Text)
			{
				if (command == "PROPERTY")
				{
					var ident = new VAF.Configuration.MFIdentifier(parameter);
					ident.Resolve(level.Vault, typeof(CyviRelAPI.PropertyDef), false);
					// For example, a PROPERTY level whose parameter resolves to ID 1020 becomes an
					// Alias level with parameter "1020"; an unresolved parameter stays as text.
					if (ident.IsResolved)
					{
						type = PlaceholderLevelType.Alias;
						parameter = ident.ID.ToString();
					}
				}
				else if (command == "OBJTYPE")
				{
					var ident = new VAF.Configuration.MFIdentifier(parameter);
					ident.Resolve(level.Vault, typeof(CyviRelAPI.ObjType), false);
					if (ident.IsResolved)
					{
						type = PlaceholderLevelType.Alias;
						parameter = ident.ID.ToString();
					}
				}
			}
			var newlevel = new PlaceholderLevel(parent, handler, type, command, parameter);
			parent.AppendChild(newlevel);
			// Init runs only after the new level is attached to its parent.
			handler.Init(newlevel);
			return level;
		}
	}
}
