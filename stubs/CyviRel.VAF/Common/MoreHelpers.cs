// Stand-in for the application framework (CyviRel.VAF): object file copies, search result paging, ObjID comparison,
// and the value list behind a search condition.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// Compares ObjIDs by type and ID.
	/// </summary>
	public class ObjIDEqualityComparer : IEqualityComparer<ObjID>
	{
		public bool Equals(ObjID x, ObjID y)
		{
			if (ReferenceEquals(x, y))
				return true;
			if (x == null || y == null)
				return false;
			return x.Type == y.Type && x.ID == y.ID;
		}

		public int GetHashCode(ObjID obj)
		{
			return obj == null ? 0 : (obj.Type * 397) ^ obj.ID;
		}
	}

	/// <summary>
	/// Compares user accounts by ID.
	/// </summary>
	public class UserAccountEqualityComparer : IEqualityComparer<UserAccount>
	{
		public bool Equals(UserAccount x, UserAccount y)
		{
			return ReferenceEquals(x, y) || (x != null && y != null && x.ID == y.ID);
		}

		public int GetHashCode(UserAccount obj)
		{
			return obj?.ID ?? 0;
		}
	}

	/// <summary>
	/// Compares user groups by ID.
	/// </summary>
	public class UserGroupEqualityComparer : IEqualityComparer<UserGroup>
	{
		public bool Equals(UserGroup x, UserGroup y)
		{
			return ReferenceEquals(x, y) || (x != null && y != null && x.ID == y.ID);
		}

		public int GetHashCode(UserGroup obj)
		{
			return obj?.ID ?? 0;
		}
	}

	/// <summary>
	/// An exception that crossed a boundary (another application domain or process) and was made again; the
	/// original is kept.
	/// </summary>
	public class RestoredComException : System.Runtime.InteropServices.COMException
	{
		public RestoredComException(Exception originalException)
			: base(originalException?.Message, originalException)
		{
			OriginalException = originalException;
		}

		public Exception OriginalException { get; }
	}

	/// <summary>
	/// Copies of object files as source files (for creating objects or replacing files).
	/// </summary>
	public static class MFFileHelper
	{
		/// <summary>
		/// Downloads the object's files (of its version) to temporary files.
		/// </summary>
		public static SourceObjectFiles ObjectFilesToSourceFiles(Vault vault, ObjVerEx objVerEx)
		{
			return ObjectFilesToSourceFiles(vault, vault.ObjectFileOperations.GetFiles(objVerEx.ObjVer));
		}

		/// <summary>
		/// Downloads the files to temporary files; delete them with <see cref="DeleteSourceFiles"/>.
		/// </summary>
		public static SourceObjectFiles ObjectFilesToSourceFiles(Vault vault, ObjectFiles files)
		{
			var result = new SourceObjectFiles();
			foreach (ObjectFile file in files)
			{
				string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(file.Extension) ? "" : "." + file.Extension));
				vault.ObjectFileOperations.DownloadFile(file.ID, file.Version, path);
				result.AddFile(file.Title, file.Extension, path);
			}
			return result;
		}

		/// <summary>
		/// Deletes the temporary files of source files.
		/// </summary>
		public static void DeleteSourceFiles(SourceObjectFiles files)
		{
			if (files == null)
				return;
			foreach (SourceObjectFile file in files)
			{
				try
				{
					SysUtils.DeleteFromDisk(file.SourceFilePath);
				}
				catch (IOException)
				{
					// Left for the system's temporary file clean-up.
				}
			}
		}
	}

	/// <summary>
	/// Reads the objects of search results in pages.
	/// </summary>
	public class SearchResultsPager
	{
		private readonly Vault vault;
		private readonly List<ObjectVersion> results;

		public SearchResultsPager(Vault vault, ObjectVersions results, int pageSize)
		{
			this.vault = vault;
			this.results = (results ?? new ObjectVersions()).Cast<ObjectVersion>().ToList();
			PageSize = pageSize > 0 ? pageSize : 100;
		}

		public int PageSize { get; }

		public int PageCount => (results.Count + PageSize - 1) / PageSize;

		/// <summary>
		/// The objects of a page (0-based), with their properties.
		/// </summary>
		public List<ObjVerEx> GetPage(int page)
		{
			var list = results.Skip(page * PageSize).Take(PageSize).Select(v => new ObjVerEx(vault, v)).ToList();
			ObjVerEx.EnsureAllLoaded(list, false);
			return list;
		}

		/// <summary>
		/// Every result's object, read page by page.
		/// </summary>
		public List<ObjVerEx> GetAllObjects()
		{
			var all = new List<ObjVerEx>();
			for (int page = 0; page < PageCount; page++)
				all.AddRange(GetPage(page));
			return all;
		}
	}

	/// <summary>
	/// Helpers for search conditions.
	/// </summary>
	public static class SearchConditionsExtender
	{
		/// <summary>
		/// The value list a lookup condition's values come from: the lookups' object type, or the value list of the
		/// property (or, for "checked out to", users).
		/// </summary>
		public static bool TryGetUnderlyingValueList(SearchCondition condition, Vault vault, out int valueList)
		{
			valueList = -1;
			var tv = condition.TypedValue;
			if (tv.DataType != MFDataType.MFDatatypeLookup && tv.DataType != MFDataType.MFDatatypeMultiSelectLookup)
				return false;
			if (!tv.IsNULL())
			{
				var first = tv.DataType == MFDataType.MFDatatypeLookup ? tv.GetValueAsLookup() : tv.GetValueAsLookups().Cast<Lookup>().FirstOrDefault();
				if (first != null && first.ObjectType >= 0)
				{
					valueList = first.ObjectType;
					return true;
				}
			}
			var expression = condition.Expression;
			if (expression.Type == MFExpressionType.MFExpressionTypePropertyValue && expression.DataPropertyValuePropertyDef >= 0)
			{
				var def = vault.PropertyDefOperations.GetPropertyDef(expression.DataPropertyValuePropertyDef);
				if (def.BasedOnValueList)
				{
					valueList = def.ValueList;
					return true;
				}
			}
			if (expression.Type == MFExpressionType.MFExpressionTypeStatusValue && expression.DataStatusValueType == MFStatusType.MFStatusTypeCheckedOutTo)
			{
				valueList = (int)MFBuiltInValueList.MFBuiltInValueListUsers;
				return true;
			}
			return false;
		}
	}
}
