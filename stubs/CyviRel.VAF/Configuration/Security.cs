// Stand-in for the application framework (CyviRel.VAF): configuration security. Members marked [Security] are shown
// and changed only by users of a high enough level; passwords are redacted for display and kept when the redacted
// text is saved back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Who may see and change a configuration member.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class SecurityAttribute : Attribute
	{
		/// <summary>
		/// User levels, lowest first.
		/// </summary>
		public enum UserLevel
		{
			Undefined = 0,
			VaultUser = 1,
			VaultOwner = 2,
			VaultOwners = VaultOwner,
			M365Owner = 3,
			VaultAdmin = 4,
			Admin = VaultAdmin,
			SystemAdmin = 5,
			SysAdmin = SystemAdmin,
		}

		public UserLevel ViewBy { get; set; } = UserLevel.Undefined;

		public UserLevel ChangeBy { get; set; } = UserLevel.Undefined;

		/// <summary>
		/// The value is a secret: shown redacted.
		/// </summary>
		public bool IsPassword { get; set; }

		/// <summary>
		/// The text shown instead of a secret.
		/// </summary>
		public const string RedactedValue = "****";

		/// <summary>
		/// The level of the user behind the request: the server itself (no user session) is a system administrator;
		/// a user with full control of the vault a vault administrator; other users vault users.
		/// </summary>
		public static UserLevel ResolveUserLevel(IConfigurationRequestContext context)
		{
			if (context == null)
				return UserLevel.Undefined;
			var session = context.CurrentUserSessionInfo;
			if (session == null || session.UserID <= 0)
				return context.CurrentUserID <= 0 ? UserLevel.SystemAdmin : ResolveFromAccount(context);
			if (IsServerAdministrator(context))
				return UserLevel.SystemAdmin;
			if (session.CheckVaultAccess(MFVaultAccess.MFVaultAccessFull))
				return UserLevel.VaultAdmin;
			return UserLevel.VaultUser;
		}

		/// <summary>
		/// A user whose login account has the server's system administrator role.
		/// </summary>
		private static bool IsServerAdministrator(IConfigurationRequestContext context)
		{
			try
			{
				var login = context.Vault.UserOperations.GetLoginAccountOfUser(context.CurrentUserID);
				return (login.ServerRoles & MFLoginServerRole.MFLoginServerRoleSystemAdministrator) == MFLoginServerRole.MFLoginServerRoleSystemAdministrator;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static UserLevel ResolveFromAccount(IConfigurationRequestContext context)
		{
			try
			{
				var account = context.Vault.UserOperations.GetUserAccount(context.CurrentUserID);
				if ((account.VaultRoles & MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl) == MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl)
					return UserLevel.VaultAdmin;
				return UserLevel.VaultUser;
			}
			catch (Exception)
			{
				return UserLevel.Undefined;
			}
		}
	}

	/// <summary>
	/// Applies the [Security] rules of a configuration type to its JSON.
	/// </summary>
	public class SecuritySettings<T> where T : class, new()
	{
		/// <summary>
		/// The JSON with the members the user may not view removed and secrets redacted.
		/// </summary>
		public string StripPasswords(IConfigurationRequestContext context, JObject configuration)
		{
			var level = SecurityAttribute.ResolveUserLevel(context);
			var copy = (JObject)configuration.DeepClone();
			Redact(copy, typeof(T), level);
			return copy.ToString(Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Redacts the token in place.
		/// </summary>
		public static void Redact(JToken token, Type type, SecurityAttribute.UserLevel level)
		{
			SecurityWalker.Walk(token, type, (obj, name, attribute) =>
			{
				if (attribute.ViewBy > level)
					obj.Remove(name);
				else if (attribute.IsPassword && obj[name] != null && obj[name].Type == JTokenType.String && !string.IsNullOrEmpty((string)obj[name]))
					obj[name] = SecurityAttribute.RedactedValue;
			});
		}

		/// <summary>
		/// Merges an edited (redacted) JSON with the stored one: members the user may not change, secrets left
		/// redacted and members the user could not see keep their stored values.
		/// </summary>
		public static JObject Merge(JObject edited, JObject stored, SecurityAttribute.UserLevel level)
		{
			var result = (JObject)edited.DeepClone();
			MergeInto(result, stored, typeof(T), level);
			return result;
		}

		private static void MergeInto(JObject edited, JObject stored, Type type, SecurityAttribute.UserLevel level)
		{
			if (stored == null)
				return;
			foreach (var member in SecurityWalker.Members(type))
			{
				var name = SecurityWalker.JsonName(member);
				var attribute = member.GetCustomAttribute<SecurityAttribute>(true);
				var storedValue = stored[name];
				if (attribute != null)
				{
					bool keep = attribute.ViewBy > level || attribute.ChangeBy > level
						|| (attribute.IsPassword && edited[name] != null && (string)edited[name] == SecurityAttribute.RedactedValue);
					if (keep)
					{
						if (storedValue != null)
							edited[name] = storedValue.DeepClone();
						else
							edited.Remove(name);
						continue;
					}
				}
				var memberType = SecurityWalker.MemberType(member);
				if (edited[name] is JObject childEdited && storedValue is JObject childStored && SecurityWalker.IsConfigType(memberType))
					MergeInto(childEdited, childStored, memberType, level);
			}
		}
	}

	/// <summary>
	/// Walks JSON along a configuration type's members.
	/// </summary>
	internal static class SecurityWalker
	{
		public static IEnumerable<MemberInfo> Members(Type type)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			return type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0).Cast<MemberInfo>().Concat(type.GetFields(flags));
		}

		public static string JsonName(MemberInfo member)
		{
			var dataMember = member.GetCustomAttribute<System.Runtime.Serialization.DataMemberAttribute>(true);
			if (dataMember != null && !string.IsNullOrEmpty(dataMember.Name))
				return dataMember.Name;
			var jsonProperty = member.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>(true);
			if (jsonProperty != null && !string.IsNullOrEmpty(jsonProperty.PropertyName))
				return jsonProperty.PropertyName;
			return member.Name;
		}

		public static Type MemberType(MemberInfo member)
		{
			return member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
		}

		public static bool IsConfigType(Type type)
		{
			return type.IsClass && type != typeof(string) && !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
		}

		public static Type ElementType(Type type)
		{
			if (type.IsArray)
				return type.GetElementType();
			if (type.IsGenericType && type.GetGenericArguments().Length == 1)
				return type.GetGenericArguments()[0];
			return null;
		}

		public static void Walk(JToken token, Type type, Action<JObject, string, SecurityAttribute> visit, int depth = 0)
		{
			if (token == null || type == null || depth > 20)
				return;
			if (token is JArray array)
			{
				var element = ElementType(type);
				if (element != null)
					foreach (var item in array)
						Walk(item, element, visit, depth + 1);
				return;
			}
			if (!(token is JObject obj))
				return;
			foreach (var member in Members(type))
			{
				var name = JsonName(member);
				var attribute = member.GetCustomAttribute<SecurityAttribute>(true);
				if (attribute != null && obj[name] != null)
				{
					visit(obj, name, attribute);
					if (obj[name] == null)
						continue;
				}
				var memberType = MemberType(member);
				var child = obj[name];
				if (child == null)
					continue;
				if (child is JArray && ElementType(memberType) != null)
					Walk(child, memberType, visit, depth + 1);
				else if (child is JObject && IsConfigType(memberType))
					Walk(child, memberType, visit, depth + 1);
			}
		}
	}

	/// <summary>
	/// Stores one configuration (namespace + key) and applies the [Security] rules when it is shown and saved.
	/// </summary>
	public class SecureConfigurationManager<TConfig> where TConfig : class, new()
	{
		public SecureConfigurationManager(string ns, string key = "configuration", SecurityAttribute.UserLevel defaultLevel = SecurityAttribute.UserLevel.Undefined, ResourceManager resourceManager = null)
		{
			Namespace = ns;
			Key = key;
			DefaultLevel = defaultLevel;
			ResourceManager = resourceManager;
			Storage = new ConfigurationStorageInVault();
		}

		public string Namespace { get; }

		public string Key { get; }

		/// <summary>
		/// The level needed to change the configuration as a whole.
		/// </summary>
		public SecurityAttribute.UserLevel DefaultLevel { get; }

		public ResourceManager ResourceManager { get; }

		public IConfigurationStorage Storage { get; set; }

		/// <summary>
		/// The stored JSON text, or null.
		/// </summary>
		public string LoadText(Vault vault)
		{
			return Storage.ReadConfigurationData(vault, Namespace, Key);
		}

		public TConfig Deserialize(string json)
		{
			return Storage.Deserialize<TConfig>(json) ?? new TConfig();
		}

		/// <summary>
		/// The stored configuration.
		/// </summary>
		public TConfig Load(Vault vault)
		{
			return Deserialize(LoadText(vault) ?? "{}");
		}

		/// <summary>
		/// The stored JSON redacted for the user behind the request.
		/// </summary>
		public string LoadRedactedText(IConfigurationRequestContext context)
		{
			var text = LoadText(context.Vault);
			var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
			SecuritySettings<TConfig>.Redact(json, typeof(TConfig), SecurityAttribute.ResolveUserLevel(context));
			return json.ToString(Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Saves JSON edited by the user behind the request.
		/// </summary>
		public TConfig SaveRedactedText(IConfigurationRequestContext context, string json)
		{
			return SaveRedactedText(context.Vault, SecurityAttribute.ResolveUserLevel(context), json);
		}

		/// <summary>
		/// Saves JSON edited by a user of the level: what the user may not change, and secrets left redacted, keep
		/// their stored values.
		/// </summary>
		public TConfig SaveRedactedText(Vault vault, SecurityAttribute.UserLevel userLevel, string json)
		{
			if (userLevel < DefaultLevel && DefaultLevel != SecurityAttribute.UserLevel.Undefined)
				throw new UnauthorizedAccessException("The user may not change this configuration.");
			var edited = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
			var storedText = LoadText(vault);
			var stored = string.IsNullOrWhiteSpace(storedText) ? null : JObject.Parse(storedText);
			var merged = SecuritySettings<TConfig>.Merge(edited, stored, userLevel);
			var text = merged.ToString(Newtonsoft.Json.Formatting.Indented);
			var configuration = Deserialize(text);
			Storage.SaveConfigurationData(vault, Namespace, text, Key);
			return configuration;
		}

		/// <summary>
		/// The editor schema of the configuration type for the user behind the request.
		/// </summary>
		public Schema GetSchema(IConfigurationRequestContext context)
		{
			var generator = new SchemaGenerator { ResourceManager = ResourceManager, ConfigurationRequestContext = context };
			return generator.GenerateSchema(typeof(TConfig));
		}
	}
}
