// Stand-in for the application framework (CyviRel.VAF): the metadata structure validator. It walks a configuration
// object (or the static members of a structure class), resolves every MFIdentifier marked with an MF* attribute
// against the vault and reports what is missing or unsuitable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyviRel.VAF.Module;
using CyviRelAPI;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Validates configurations and structure classes against a vault's metadata structure.
	/// </summary>
	public interface IMetadataStructureValidator
	{
		/// <summary>
		/// Resolves and checks the structure references of the item (an object, or a Type for its static members).
		/// </summary>
		/// <returns>True if every required reference was found and suitable.</returns>
		bool ValidateItem(Vault vault, IConfiguration configuration, object item, ValidationResultBase validationResult, object parent = null, int maxDepth = 10);

		/// <summary>
		/// Validates the configurations of the modules.
		/// </summary>
		void ValidateModules(Vault vault, List<IModule> modules, ValidationResultBase results);
	}

	/// <summary>
	/// A validator for configurations that are not module configurations (named by an ID).
	/// </summary>
	public class MetadataStructureValidator : ModuleConfigurationValidator
	{
		public bool ValidateItem(Vault vault, string configurationId, object item, ValidationResultBase validationResult)
		{
			return ValidateItem(vault, new NamedConfiguration(configurationId), item, validationResult);
		}

		private class NamedConfiguration : IConfiguration
		{
			public NamedConfiguration(string id)
			{
				ConfigurationId = id;
			}

			public string ConfigurationId { get; set; }

			public System.Resources.ResourceManager ResourceManager => null;

			public bool Valid()
			{
				return true;
			}
		}
	}

	/// <summary>
	/// The framework's validator.
	/// </summary>
	public class ModuleConfigurationValidator : IMetadataStructureValidator
	{
		public virtual bool ValidateItem(Vault vault, IConfiguration configuration, object item, ValidationResultBase validationResult, object parent = null, int maxDepth = 10)
		{
			if (item == null)
				return true;
			var visited = new HashSet<object>(ReferenceComparer.Instance);
			if (item is Type type)
				return ValidateType(vault, configuration, type, validationResult, maxDepth);
			return ValidateObject(vault, configuration, item, validationResult, maxDepth, visited);
		}

		public virtual void ValidateModules(Vault vault, List<IModule> modules, ValidationResultBase results)
		{
			foreach (var module in modules ?? new List<IModule>())
			{
				if (module.Configuration == null || !module.Configuration.Enabled)
					continue;
				try
				{
					module.ValidateConfiguration(vault, results);
				}
				catch (Exception ex)
				{
					module.Configuration.SetValidity(false);
					results.ReportCustomFailure(module.Configuration, "Exception", module.GetConfigKey(), ex.Message, true);
				}

				if (!module.Configuration.Valid() && results is ValidationResultForValidation forValidation)
					forValidation.SearchResults.ErrorModules.Add(module.GetConfigKey());
			}
		}

		#region walking

		private bool ValidateType(Vault vault, IConfiguration configuration, Type type, ValidationResultBase results, int depth)
		{
			bool ok = true;
			int valueList = -1;

			// A class marked with a reference attribute: its RefMember names the element (e.g. a value list whose
			// items the class lists).
			var classAttribute = type.GetCustomAttributes<MFStructureReferenceAttribute>(false).FirstOrDefault();
			if (classAttribute != null && !string.IsNullOrEmpty(classAttribute.RefMember))
			{
				var refValue = GetStaticValue(type, classAttribute.RefMember);
				var identifier = MFIdentifier.From(refValue);
				if (identifier != null)
				{
					ok &= Check(vault, configuration, identifier, classAttribute, results, null);
					if (identifier.IsResolved)
						valueList = identifier.ID;
				}
			}

			const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			foreach (var member in type.GetFields(flags).Cast<MemberInfo>().Concat(type.GetProperties(flags)))
			{
				if (member.IsDefined(typeof(MFSkipAttribute), true) || member.IsDefined(typeof(CompilerGeneratedAttribute), true))
					continue;
				var attribute = member.GetCustomAttributes<MFStructureReferenceAttribute>(true).FirstOrDefault();
				if (attribute == null)
					continue;
				if (classAttribute != null && member.Name == classAttribute.RefMember)
					continue;
				object value;
				try
				{
					value = member is FieldInfo f ? f.GetValue(null) : ((PropertyInfo)member).GetValue(null);
				}
				catch (Exception)
				{
					continue;
				}
				foreach (var identifier in Identifiers(value))
					ok &= Check(vault, configuration, identifier, attribute, results, valueList >= 0 ? (int?)valueList : null);
			}

			if (depth > 0)
			{
				foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (nested.IsDefined(typeof(MFSkipAttribute), true) || nested.IsDefined(typeof(CompilerGeneratedAttribute), true))
						continue;
					ok &= ValidateType(vault, configuration, nested, results, depth - 1);
				}
			}
			return ok;
		}

		private bool ValidateObject(Vault vault, IConfiguration configuration, object item, ValidationResultBase results, int depth, HashSet<object> visited)
		{
			if (item == null || depth < 0 || !visited.Add(item))
				return true;
			var type = item.GetType();
			if (IsLeaf(type))
				return true;

			if (item is IEnumerable enumerable && !(item is IDictionary))
			{
				bool all = true;
				foreach (var element in enumerable)
					all &= ValidateObject(vault, configuration, element, results, depth - 1, visited);
				return all;
			}

			bool ok = true;
			// A class marked with a reference attribute: its RefMember is the element (e.g. a workflow's settings); without
			// a RefMember, its one identifier property that has no attribute of its own.
			var classAttribute = type.GetCustomAttributes<MFStructureReferenceAttribute>(false).FirstOrDefault();
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			var unmarked = type.GetProperties(flags).Where(p => p.PropertyType == typeof(MFIdentifier) && !p.IsDefined(typeof(MFStructureReferenceAttribute), true)).Select(p => p.Name).Take(2).ToList();
			string refMember = !string.IsNullOrEmpty(classAttribute?.RefMember) ? classAttribute.RefMember : unmarked.Count == 1 ? unmarked[0] : null;
			// Non-public fields count when they carry a reference attribute (settings kept out of the editor).
			var attributedFields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(fl => fl.IsDefined(typeof(MFStructureReferenceAttribute), true));
			foreach (var member in type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>().Concat(type.GetFields(flags)).Concat(attributedFields))
			{
				if (member.IsDefined(typeof(MFSkipAttribute), true))
					continue;
				object value;
				try
				{
					value = member is FieldInfo f ? f.GetValue(item) : ((PropertyInfo)member).GetValue(item);
				}
				catch (Exception)
				{
					continue;
				}

				var attribute = member.GetCustomAttributes<MFStructureReferenceAttribute>(true).FirstOrDefault()
					?? (member.Name == refMember ? classAttribute : null);
				var memberType = member is FieldInfo fi ? fi.FieldType : ((PropertyInfo)member).PropertyType;
				if (attribute != null && IsIdentifierType(memberType))
				{
					var identifiers = Identifiers(value).ToList();
					if (identifiers.Count == 0 || identifiers.All(i => i == null || i.IsEmpty))
					{
						if (!attribute.AllowEmpty && attribute.Required && !IsCollection(memberType))
						{
							results.MissingValue(configuration ?? (object)item, member.Name, true, true);
							ok = false;
						}
						continue;
					}

					int? valueList = null;
					if (attribute is MFValueListItemAttribute vli && vli.ValueList != null)
					{
						var list = MFIdentifier.From(vli.ValueList);
						if (list != null && list.Resolve(vault, typeof(ObjType), false).IsResolved)
							valueList = list.ID;
					}
					foreach (var identifier in identifiers.Where(i => i != null && !i.IsEmpty))
						ok &= Check(vault, configuration, identifier, attribute, results, valueList);
				}
				else if (value != null && !IsLeaf(memberType))
				{
					ok &= ValidateObject(vault, configuration, value, results, depth - 1, visited);
				}
			}
			return ok;
		}

		#endregion

		#region checks

		/// <summary>
		/// Resolves one reference and checks it against the attribute's conditions.
		/// </summary>
		protected virtual bool Check(Vault vault, IConfiguration configuration, MFIdentifier identifier, MFStructureReferenceAttribute attribute, ValidationResultBase results, int? valueList)
		{
			if (identifier == null || identifier.IsEmpty)
				return true;
			object item = (object)configuration ?? attribute;

			if (attribute is MFValueListItemAttribute && !identifier.IsGuid && identifier.IsID)
			{
				// An item given by ID needs its value list.
				bool exists = valueList.HasValue && ItemExists(vault, valueList.Value, identifier.ID);
				results.StructureElement(item, attribute.StructureItem, identifier, exists, attribute.Required);
				return exists || !attribute.Required;
			}

			identifier.Resolve(vault, attribute.StructureType, false);
			results.StructureElement(item, attribute.StructureItem, identifier, identifier.IsResolved, attribute.Required);
			if (!identifier.IsResolved)
				return !attribute.Required;

			switch (attribute)
			{
				case MFPropertyDefAttribute pd when pd.Validate:
					return CheckPropertyDef(vault, item, identifier, pd, results);
				case MFClassAttribute cls when cls.ObjectType != null:
					return CheckClass(vault, item, identifier, cls, results);
			}
			return true;
		}

		private bool CheckPropertyDef(Vault vault, object item, MFIdentifier identifier, MFPropertyDefAttribute attribute, ValidationResultBase results)
		{
			var def = vault.PropertyDefOperations.GetPropertyDef(identifier.ID);
			bool ok = true;
			if (attribute.Datatypes != null && attribute.Datatypes.Length > 0 && !attribute.Datatypes.Contains(def.DataType))
			{
				results.PropertyDefWrongDataType(item, identifier, string.Join(", ", attribute.Datatypes), attribute.Required, true);
				ok = false;
			}
			if (attribute.ValueList != null)
			{
				var list = MFIdentifier.From(attribute.ValueList);
				if (list != null && list.Resolve(vault, typeof(ObjType), false).IsResolved && (!def.BasedOnValueList || def.ValueList != list.ID))
				{
					results.PropertyDefWrongValueList(item, identifier, list, attribute.Required, true);
					ok = false;
				}
			}
			return ok || !attribute.Required;
		}

		private bool CheckClass(Vault vault, object item, MFIdentifier identifier, MFClassAttribute attribute, ValidationResultBase results)
		{
			var objType = MFIdentifier.From(attribute.ObjectType);
			if (objType == null || !objType.Resolve(vault, typeof(ObjType), false).IsResolved)
				return true;
			var cls = vault.ClassOperations.GetObjectClass(identifier.ID);
			if (cls.ObjectType != objType.ID)
			{
				results.ClassWrongObjType(item, identifier, objType, attribute.Required, true);
				return !attribute.Required;
			}
			return true;
		}

		private static bool ItemExists(Vault vault, int valueList, int item)
		{
			try
			{
				return vault.ValueListItemOperations.GetValueListItemByID(valueList, item) != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion

		#region helpers

		private static IEnumerable<MFIdentifier> Identifiers(object value)
		{
			switch (value)
			{
				case null:
					yield break;
				case MFIdentifier identifier:
					yield return identifier;
					yield break;
				case string s:
					yield return new MFIdentifier(s);
					yield break;
				case IEnumerable enumerable:
					foreach (var element in enumerable)
					{
						if (element is MFIdentifier i)
							yield return i;
						else if (element is string es)
							yield return new MFIdentifier(es);
					}
					yield break;
				default:
					var converted = MFIdentifier.From(value);
					if (converted != null)
						yield return converted;
					yield break;
			}
		}

		private static bool IsIdentifierType(Type type)
		{
			if (type == typeof(MFIdentifier) || type == typeof(string))
				return true;
			if (type.IsArray)
				return IsIdentifierType(type.GetElementType());
			if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
				return type.GetGenericArguments().Length == 1 && IsIdentifierType(type.GetGenericArguments()[0]);
			return false;
		}

		private static bool IsCollection(Type type)
		{
			return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
		}

		private static bool IsLeaf(Type type)
		{
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
				|| type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(MFIdentifier) || type == typeof(Type))
				return true;
			if (Nullable.GetUnderlyingType(type) != null)
				return true;
			var ns = type.Namespace ?? "";
			return ns.StartsWith("System", StringComparison.Ordinal) && !typeof(IEnumerable).IsAssignableFrom(type)
				|| ns.StartsWith("Newtonsoft", StringComparison.Ordinal)
				|| ns == "CyviRelAPI";
		}

		private static object GetStaticValue(Type type, string memberName)
		{
			const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
			var field = type.GetField(memberName, flags);
			if (field != null)
				return field.GetValue(null);
			return type.GetProperty(memberName, flags)?.GetValue(null);
		}

		private sealed class ReferenceComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();

			public new bool Equals(object x, object y)
			{
				return ReferenceEquals(x, y);
			}

			public int GetHashCode(object obj)
			{
				return RuntimeHelpers.GetHashCode(obj);
			}
		}

		#endregion
	}
}
