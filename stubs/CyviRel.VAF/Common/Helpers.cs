// Stand-in for the application framework (CyviRel.VAF): helpers the application code calls on vaults, property
// values, strings, dates and bytes; temporary files; the comparison of an object version with its previous version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// The application's identity (from its assembly: GUID and version).
	/// </summary>
	public static class ApplicationDefinition
	{
		public static Guid Guid { get; private set; }

		public static Version Version { get; private set; } = new Version(0, 0);

		public static string Name { get; private set; } = "";

		public static void Set(Assembly assembly)
		{
			var guid = assembly.GetCustomAttribute<GuidAttribute>();
			Guid = guid != null && Guid.TryParse(guid.Value, out var g) ? g : Guid.Empty;
			Version = assembly.GetName().Version ?? new Version(0, 0);
			Name = assembly.GetName().Name;
		}
	}


	/// <summary>
	/// How values are compared.
	/// </summary>
	[Flags]
	public enum EqualityCompareOptions
	{
		Default = 0,
		OrderIndependent = 1,
		IgnoreLookupsOrder = OrderIndependent,
		VersionIndependent = 2,
		SystemPropertyDontIncludeVersion = VersionIndependent,
		PropertyValueOrder = 4,
		AdditionalPropertyValues = 8,
		AreOrderedSubsets = 16,
		CompareContents = 32,
		CompareByContent = 64,
		LocalTimesAsUTC = 128,
		TextValuesAsVaultSensitiveStrings = 256,
	}

	/// <summary>
	/// Extension methods.
	/// </summary>
	public static class ExtensionMethods
	{
		/// <summary>
		/// The ID of the structure element (alias, GUID or ID) of the type; -1 if not found.
		/// </summary>
		public static int ResolveID(this Vault vault, Type type, MFIdentifier identifier)
		{
			if (identifier == null)
				return -1;
			var copy = new MFIdentifier(identifier);
			copy.Resolve(vault, type, false);
			return copy.IsResolved ? copy.ID : -1;
		}

		/// <summary>
		/// The value list item or object with the GUID (or given by ID in the identifier's ObjID).
		/// </summary>
		public static ObjID ResolveItem(this Vault vault, MFIdentifier identifier)
		{
			if (identifier == null)
				return null;
			if (identifier.ObjID != null)
				return identifier.ObjID;
			var copy = new MFIdentifier(identifier);
			copy.Resolve(vault, typeof(ValueListItem), true);
			return copy.ObjID ?? new ObjID(-1, copy.ID);
		}

		public static int ResolveID(this Vault vault, Type type, object identifier)
		{
			return ResolveID(vault, type, MFIdentifier.From(identifier));
		}

		public static ObjID ResolveItem(this Vault vault, object identifier)
		{
			return ResolveItem(vault, MFIdentifier.From(identifier));
		}

		public static StateAdmin GetStateAdmin(this Vault vault, int stateId)
		{
			return MFUtils.GetStateAdmin(vault, stateId);
		}

		public static byte[] ToBytes(this string text, Encoding encoding = null)
		{
			return (encoding ?? Encoding.UTF8).GetBytes(text ?? "");
		}

		public static string AsString(this byte[] data, Encoding encoding = null)
		{
			return data == null ? null : (encoding ?? Encoding.UTF8).GetString(data);
		}

		public static DateTime UtcToLocalTime(this DateTime time)
		{
			return time.Kind == DateTimeKind.Local ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
		}

		public static Timestamp ToTimestamp(this DateTime time)
		{
			var timestamp = new Timestamp();
			timestamp.SetValue(time);
			return timestamp;
		}
	}

	/// <summary>
	/// How a property changed between versions.
	/// </summary>
	public enum PropertyValueChangeType
	{
		PropertyValueChangeTypeAdded = 0,
		PropertyValueChangeTypeRemoved = 1,
		PropertyValueChangeTypeModified = 2,
	}

	/// <summary>
	/// A changed property.
	/// </summary>
	public class PropertyValueChange
	{
		public int PropertyDef { get; set; }

		public PropertyValueChangeType ChangeType { get; set; }
	}

	/// <summary>
	/// The properties that changed from the previous version of an object (all of them for a first version).
	/// </summary>
	public class ObjVerChanges
	{
		private readonly Dictionary<int, string> current = new Dictionary<int, string>();
		private readonly Dictionary<int, string> previous = new Dictionary<int, string>();

		public ObjVerChanges(ObjVerEx objVerEx, ObjVerEx previousVersion = null)
		{
			ObjVerEx = objVerEx ?? throw new ArgumentNullException(nameof(objVerEx));
			PreviousVersion = previousVersion ?? objVerEx.PreviousVersion;
			foreach (PropertyValue pv in objVerEx.Properties)
				current[pv.PropertyDef] = pv.TypedValue.IsNULL() ? "" : ObjVerEx.ValueKey(pv.TypedValue);
			if (PreviousVersion != null)
				foreach (PropertyValue pv in PreviousVersion.Properties)
					previous[pv.PropertyDef] = pv.TypedValue.IsNULL() ? "" : ObjVerEx.ValueKey(pv.TypedValue);
		}

		public ObjVerEx ObjVerEx { get; }

		public ObjVerEx PreviousVersion { get; }

		/// <summary>
		/// The changed properties.
		/// </summary>
		public IEnumerable<PropertyValueChange> Changed
		{
			get
			{
				return current.Keys.Union(previous.Keys).Where(HasChanged).Select(id => new PropertyValueChange
				{
					PropertyDef = id,
					ChangeType = !previous.ContainsKey(id) ? PropertyValueChangeType.PropertyValueChangeTypeAdded
						: !current.ContainsKey(id) ? PropertyValueChangeType.PropertyValueChangeTypeRemoved
						: PropertyValueChangeType.PropertyValueChangeTypeModified,
				}).ToList();
			}
		}

		private bool HasChanged(int propertyDef)
		{
			current.TryGetValue(propertyDef, out string a);
			previous.TryGetValue(propertyDef, out string b);
			return (a ?? "") != (b ?? "");
		}

		/// <summary>
		/// True if any of the properties changed.
		/// </summary>
		public bool HasChanged(params MFIdentifier[] propertyDefs)
		{
			return HasChanged((IEnumerable<MFIdentifier>)propertyDefs);
		}

		public bool HasChanged(params object[] propertyDefs)
		{
			return HasChanged((propertyDefs ?? new object[0]).Select(MFIdentifier.From));
		}

		public bool HasChanged(IEnumerable<int> propertyDefs)
		{
			return HasChanged((propertyDefs ?? Enumerable.Empty<int>()).Select(id => new MFIdentifier(id)));
		}

		public bool HasChanged(IEnumerable<MFIdentifier> propertyDefs)
		{
			foreach (var propertyDef in propertyDefs ?? Enumerable.Empty<MFIdentifier>())
			{
				int id = ObjVerEx.ResolvePropertyDef(propertyDef);
				if (id >= 0 && HasChanged(id))
					return true;
			}
			return false;
		}
	}

	/// <summary>
	/// A temporary file deleted when disposed (unless detached).
	/// </summary>
	public class AutoTempFile : IDisposable
	{
		private AutoTempFile(string path)
		{
			Path = path;
		}

		/// <summary>
		/// No file.
		/// </summary>
		public static AutoTempFile Empty => new AutoTempFile(null);

		public string Path { get; private set; }

		public bool Exists => !string.IsNullOrEmpty(Path) && File.Exists(Path);

		/// <summary>
		/// True if the object stands for a file.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(Path);

		/// <summary>
		/// A new file name in the temporary folder with the extension (the file is not created).
		/// </summary>
		public static AutoTempFile Create(string extension = null)
		{
			string name = Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(extension) ? "" : "." + extension.TrimStart('.'));
			return new AutoTempFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), name));
		}

		/// <summary>
		/// Takes care of an existing file.
		/// </summary>
		public static AutoTempFile Attach(string path)
		{
			return new AutoTempFile(path);
		}

		/// <summary>
		/// Gives up the file (it is not deleted).
		/// </summary>
		public string Detach()
		{
			var path = Path;
			Path = null;
			return path;
		}

		public void Dispose()
		{
			if (!string.IsNullOrEmpty(Path))
			{
				try
				{
					SysUtils.DeleteFromDisk(Path);
				}
				catch (IOException)
				{
					// Left for the system's temporary file clean-up.
				}
				Path = null;
			}
		}

		public override string ToString()
		{
			return Path ?? "";
		}
	}

	/// <summary>
	/// A temporary folder deleted (with its contents) when disposed.
	/// </summary>
	public class AutoTempFolder : IDisposable
	{
		private AutoTempFolder(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }

		public static AutoTempFolder Create()
		{
			var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return new AutoTempFolder(path);
		}

		public void Dispose()
		{
			if (!string.IsNullOrEmpty(Path))
			{
				try
				{
					SysUtils.DeleteFromDisk(Path);
				}
				catch (IOException)
				{
					// Left for the system's temporary file clean-up.
				}
				Path = null;
			}
		}
	}
}
