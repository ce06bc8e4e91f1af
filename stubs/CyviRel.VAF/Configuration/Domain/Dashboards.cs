// Stand-in for the application framework (CyviRel.VAF): status dashboards, built as HTML from panels, lists, texts
// and commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using CyviRel.VAF.Configuration.Domain;

namespace CyviRel.VAF.Configuration.Domain.Dashboards
{
	/// <summary>
	/// A piece of dashboard content.
	/// </summary>
	public interface IDashboardContent
	{
		/// <summary>
		/// The content as an HTML node of the document.
		/// </summary>
		XmlNode Generate(XmlDocument xml);
	}

	/// <summary>
	/// Content made by a function.
	/// </summary>
	public class XmlContentGenerator : IDashboardContent
	{
		private readonly Func<XmlDocument, XmlNode> generator;

		public XmlContentGenerator(Func<XmlDocument, XmlNode> generator)
		{
			this.generator = generator ?? throw new ArgumentNullException(nameof(generator));
		}

		public XmlNode Generate(XmlDocument xml)
		{
			return generator(xml);
		}
	}

	/// <summary>
	/// Several contents in order.
	/// </summary>
	public class DashboardContentCollection : List<IDashboardContent>, IDashboardContent
	{
		public DashboardContentCollection()
		{
		}

		public DashboardContentCollection(IEnumerable<IDashboardContent> contents)
			: base(contents)
		{
		}

		public XmlNode Generate(XmlDocument xml)
		{
			var div = xml.CreateElement("div");
			foreach (var content in this.Where(c => c != null))
				div.AppendChild(content.Generate(xml));
			return div;
		}
	}

	/// <summary>
	/// Plain text (encoded).
	/// </summary>
	public class DashboardText : IDashboardContent
	{
		public DashboardText(string text)
		{
			Text = text ?? "";
		}

		public string Text { get; set; }

		public XmlNode Generate(XmlDocument xml)
		{
			var span = xml.CreateElement("span");
			var lines = Text.Replace("\r\n", "\n").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				if (i > 0)
					span.AppendChild(xml.CreateElement("br"));
				span.AppendChild(xml.CreateTextNode(lines[i]));
			}
			return span;
		}
	}

	/// <summary>
	/// HTML given as text (or made by a generator).
	/// </summary>
	public class DashboardCustomContent : IDashboardContent
	{
		private readonly XmlContentGenerator generator;

		public DashboardCustomContent(string html)
		{
			Html = html ?? "";
		}

		public DashboardCustomContent(XmlContentGenerator generator)
		{
			this.generator = generator;
		}

		public string Html { get; }

		public XmlNode Generate(XmlDocument xml)
		{
			if (generator != null)
				return generator.Generate(xml);
			var fragment = xml.CreateDocumentFragment();
			try
			{
				fragment.InnerXml = Html;
			}
			catch (XmlException)
			{
				// Not well-formed: kept as text.
				fragment.AppendChild(xml.CreateTextNode(Html));
			}
			return fragment;
		}
	}

	/// <summary>
	/// A link.
	/// </summary>
	public class DashboardLink : IDashboardContent
	{
		public DashboardLink(string text, string url)
		{
			Text = text;
			Url = url;
		}

		public string Text { get; set; }

		public string Url { get; set; }

		public XmlNode Generate(XmlDocument xml)
		{
			var a = xml.CreateElement("a");
			a.SetAttribute("href", Url ?? "");
			a.SetAttribute("target", "_blank");
			a.AppendChild(xml.CreateTextNode(Text ?? Url ?? ""));
			return a;
		}
	}

	/// <summary>
	/// How a command button looks.
	/// </summary>
	public enum DashboardCommandStyle
	{
		Button = 0,
		Link = 1,
		Inline = 2,
		Primary = 3,
		HighlightedAction = 4,
		Negative = 5,
	}

	/// <summary>
	/// A command on a dashboard.
	/// </summary>
	public abstract class DashboardCommand : IDashboardContent
	{
		public string Title { get; set; }

		public DashboardCommandStyle Style { get; set; }

		public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

		protected abstract void SetCommandAttributes(XmlElement element);

		public XmlNode Generate(XmlDocument xml)
		{
			var button = xml.CreateElement("button");
			button.SetAttribute("class", "mf-dashboard-command mf-style-" + Style.ToString().ToLowerInvariant());
			SetCommandAttributes(button);
			foreach (var attribute in Attributes ?? new Dictionary<string, string>())
				button.SetAttribute(attribute.Key, attribute.Value);
			button.AppendChild(xml.CreateTextNode(Title ?? ""));
			return button;
		}
	}

	/// <summary>
	/// Runs a domain command.
	/// </summary>
	public class DashboardDomainCommand : DashboardCommand
	{
		public string DomainCommandID { get; set; }

		protected override void SetCommandAttributes(XmlElement element)
		{
			element.SetAttribute("data-domain-command", DomainCommandID ?? "");
		}
	}

	/// <summary>
	/// Selects a node of the configuration tree.
	/// </summary>
	public class SelectTreeNodeCommand : DashboardCommand
	{
		public string NodePath { get; set; }

		protected override void SetCommandAttributes(XmlElement element)
		{
			element.SetAttribute("data-select-node", NodePath ?? "");
		}
	}

	/// <summary>
	/// A titled panel.
	/// </summary>
	public class DashboardPanel : IDashboardContent
	{
		public string ID { get; set; }
		public string Title { get; set; }
		public DomainStatusSummary StatusSummary { get; set; }
		public IDashboardContent InnerContent { get; set; }
		public List<DashboardCommand> Commands { get; set; } = new List<DashboardCommand>();

		public virtual XmlNode Generate(XmlDocument xml)
		{
			var panel = xml.CreateElement("div");
			panel.SetAttribute("class", "mf-dashboard-panel");
			if (!string.IsNullOrEmpty(ID))
				panel.SetAttribute("id", ID);
			DashboardHelper.AppendHeader(xml, panel, Title, StatusSummary);
			if (InnerContent != null)
				panel.AppendChild(InnerContent.Generate(xml));
			DashboardHelper.AppendCommands(xml, panel, Commands);
			return panel;
		}
	}

	/// <summary>
	/// An item of a list.
	/// </summary>
	public class DashboardListItem : DashboardPanel
	{
		/// <summary>
		/// The configuration tree node the item stands for.
		/// </summary>
		public string TreePath { get; set; }

		public override XmlNode Generate(XmlDocument xml)
		{
			var node = (XmlElement)base.Generate(xml);
			node.SetAttribute("class", "mf-dashboard-list-item");
			if (!string.IsNullOrEmpty(TreePath))
				node.SetAttribute("data-tree-path", TreePath);
			return node;
		}
	}

	/// <summary>
	/// A titled list of items.
	/// </summary>
	public class DashboardList : IDashboardContent
	{
		public string ID { get; set; }
		public string Title { get; set; }
		public List<DashboardListItem> Items { get; set; } = new List<DashboardListItem>();
		public List<DashboardCommand> Commands { get; set; } = new List<DashboardCommand>();

		public XmlNode Generate(XmlDocument xml)
		{
			var list = xml.CreateElement("div");
			list.SetAttribute("class", "mf-dashboard-list");
			if (!string.IsNullOrEmpty(ID))
				list.SetAttribute("id", ID);
			DashboardHelper.AppendHeader(xml, list, Title, null);
			foreach (var item in Items)
				list.AppendChild(item.Generate(xml));
			DashboardHelper.AppendCommands(xml, list, Commands);
			return list;
		}
	}

	/// <summary>
	/// A dashboard page.
	/// </summary>
	public class StatusDashboard
	{
		public DashboardContentCollection Contents { get; set; } = new DashboardContentCollection();

		/// <summary>
		/// The domain command that refreshes the dashboard.
		/// </summary>
		public string UpdateCommand { get; set; }

		/// <summary>
		/// Seconds between refreshes (0: none).
		/// </summary>
		public int RefreshInterval { get; set; }

		public void AddContent(IDashboardContent content)
		{
			Contents.Add(content);
		}

		/// <summary>
		/// The dashboard's HTML.
		/// </summary>
		public override string ToString()
		{
			var xml = new XmlDocument();
			var root = xml.CreateElement("div");
			root.SetAttribute("class", "mf-dashboard");
			if (!string.IsNullOrEmpty(UpdateCommand))
				root.SetAttribute("data-update-command", UpdateCommand);
			if (RefreshInterval > 0)
				root.SetAttribute("data-refresh-interval", RefreshInterval.ToString(System.Globalization.CultureInfo.InvariantCulture));
			xml.AppendChild(root);
			foreach (var content in Contents.Where(c => c != null))
				root.AppendChild(content.Generate(xml));
			return xml.OuterXml;
		}
	}

	/// <summary>
	/// Dashboard helpers.
	/// </summary>
	public static class DashboardHelper
	{
		public static SelectTreeNodeCommand CreateSelectConfigurationNodeCommand(string treePath)
		{
			return new SelectTreeNodeCommand { Title = "Configure", NodePath = treePath + "/configuration" };
		}

		/// <summary>
		/// The content's HTML.
		/// </summary>
		public static string ToXmlString(this IDashboardContent content, bool innerOnly = false)
		{
			var xml = new XmlDocument();
			var root = xml.CreateElement("div");
			xml.AppendChild(root);
			if (content != null)
				root.AppendChild(content.Generate(xml));
			return innerOnly ? root.InnerXml : root.InnerXml;
		}

		/// <summary>
		/// Text in which {0}, {1} ... are replaced by the contents.
		/// </summary>
		public static XmlNode FormatDashboardContentString(XmlDocument xml, string format, params IDashboardContent[] contents)
		{
			var span = xml.CreateElement("span");
			var text = format ?? "";
			int position = 0;
			while (position < text.Length)
			{
				int open = text.IndexOf('{', position);
				int close = open < 0 ? -1 : text.IndexOf('}', open);
				if (open < 0 || close < 0 || !int.TryParse(text.Substring(open + 1, close - open - 1), out int index) || index < 0 || index >= contents.Length)
				{
					span.AppendChild(xml.CreateTextNode(text.Substring(position)));
					break;
				}
				span.AppendChild(xml.CreateTextNode(text.Substring(position, open - position)));
				span.AppendChild(contents[index].Generate(xml));
				position = close + 1;
			}
			return span;
		}

		internal static void AppendHeader(XmlDocument xml, XmlElement parent, string title, DomainStatusSummary status)
		{
			if (string.IsNullOrEmpty(title) && status == null)
				return;
			var header = xml.CreateElement("div");
			header.SetAttribute("class", "mf-dashboard-header");
			header.AppendChild(xml.CreateTextNode(title ?? ""));
			if (status != null)
			{
				var span = xml.CreateElement("span");
				span.SetAttribute("class", "mf-status mf-status-" + status.Status.ToString().ToLowerInvariant());
				span.AppendChild(xml.CreateTextNode(status.Label ?? status.Status.ToString()));
				header.AppendChild(span);
			}
			parent.AppendChild(header);
		}

		internal static void AppendCommands(XmlDocument xml, XmlElement parent, IEnumerable<DashboardCommand> commands)
		{
			var list = (commands ?? Enumerable.Empty<DashboardCommand>()).ToList();
			if (list.Count == 0)
				return;
			var div = xml.CreateElement("div");
			div.SetAttribute("class", "mf-dashboard-commands");
			foreach (var command in list)
				div.AppendChild(command.Generate(xml));
			parent.AppendChild(div);
		}
	}
}
