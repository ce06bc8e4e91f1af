// Stand-in for the application framework (CyviRel.VAF): the environments handed to event handlers, vault extension
// methods and the application's checks, built from the server's event (CyviRelAPI.VaultEventArgs).
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// What every environment has: the vault and the acting user.
	/// </summary>
	public abstract class EnvironmentBase
	{
		/// <summary>
		/// The vault (the acting user's view).
		/// </summary>
		public Vault Vault { get; set; }

		/// <summary>
		/// The acting user's ID.
		/// </summary>
		public int CurrentUserID { get; set; }

		/// <summary>
		/// The acting user's session.
		/// </summary>
		public SessionInfo CurrentUserSessionInfo { get; set; }

		/// <summary>
		/// The ID of the vault activity the event belongs to.
		/// </summary>
		public TypedValue ActivityID { get; set; }
	}

	/// <summary>
	/// The raw environment of a server event, as the server hands it over.
	/// </summary>
	public class ScriptEnvironment : EnvironmentBase
	{
		public ScriptEnvironment()
		{
		}

		public ScriptEnvironment(VaultEventArgs eventArgs)
		{
			EventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
			Vault = eventArgs.Vault;
			CurrentUserID = eventArgs.CurrentUserID;
			ActivityID = new TypedValue();
			ActivityID.SetValue(MFDataType.MFDatatypeText, eventArgs.ActivityID ?? "");
			EventType = eventArgs.EventType;
			Input = eventArgs.Input;
			VaultExtensionMethodName = eventArgs.ExtensionMethodName;
			TransactionCache = eventArgs.TransactionCache ?? new NamedValues();
		}

		/// <summary>
		/// The server's event.
		/// </summary>
		public VaultEventArgs EventArgs { get; set; }

		public MFEventHandlerType EventType { get; set; }

		public string Input { get; set; }

		public string VaultExtensionMethodName { get; set; }

		/// <summary>
		/// Values kept for the duration of one vault transaction (shared by the handlers of its events).
		/// </summary>
		public NamedValues TransactionCache { get; set; }

		/// <summary>
		/// How many handlers (event handlers or extension methods) the application is running on this thread. The
		/// operations that a handler makes run in the server's session (user -102), so the events they cause carry that
		/// session, while CurrentUserID stays the user who caused them.
		/// </summary>
		[ThreadStatic]
		internal static int HandlerDepth;

		/// <summary>
		/// Builds the event handler environment for the event.
		/// </summary>
		public static EventHandlerEnvironment GetEventHandlerEnvironment(ScriptEnvironment scriptEnvironment)
		{
			if (scriptEnvironment == null)
				throw new ArgumentNullException(nameof(scriptEnvironment));
			var e = scriptEnvironment.EventArgs;
			var env = new EventHandlerEnvironment
			{
				ScriptEnvironment = scriptEnvironment,
				Vault = scriptEnvironment.Vault,
				CurrentUserID = scriptEnvironment.CurrentUserID,
				ActivityID = scriptEnvironment.ActivityID,
				EventType = scriptEnvironment.EventType,
				Input = scriptEnvironment.Input,
				VaultExtensionMethodName = scriptEnvironment.VaultExtensionMethodName,
				TransactionCache = scriptEnvironment.TransactionCache ?? new NamedValues(),
			};
			if (e != null)
			{
				env.ObjVer = e.ObjVer;
				env.ObjectVersion = e.ObjectVersion;
				env.PropertyValues = e.PropertyValues;
				env.UserAccount = e.UserAccount;
				env.LoginAccount = e.LoginAccount;
				env.UserGroupAdmin = e.UserGroupAdmin;
			}
			if (env.Vault != null && (env.CurrentUserID > 0 || env.CurrentUserID == -102))
			{
				try
				{
					env.CurrentUserSessionInfo = env.Vault.SessionInfo;
				}
				catch (Exception)
				{
					env.CurrentUserSessionInfo = null;
				}
			}
			if (HandlerDepth > 0 && env.Vault != null)
				env.CurrentUserSessionInfo = env.Vault.AsUser(-102).SessionInfo;
			scriptEnvironment.CurrentUserSessionInfo = env.CurrentUserSessionInfo;
			if (env.ObjVer != null && env.Vault != null)
			{
				env.ObjVerEx = env.ObjectVersion != null
					? new ObjVerEx(env.Vault, env.ObjectVersion, env.PropertyValues)
					: new ObjVerEx(env.Vault, env.ObjVer);
			}
			if (env.EventType == MFEventHandlerType.MFEventHandlerVaultExtensionMethod || env.EventType == MFEventHandlerType.MFEventHandlerExternalMethod)
			{
				// The application sees an extension method call as an external method call, with its parameters.
				env.EventType = MFEventHandlerType.MFEventHandlerExternalMethod;
				env.InputParams = SplitInput(env.VaultExtensionMethodName, env.Input);
			}
			return env;
		}

		/// <summary>
		/// The parameters of an extension method call: [0] is the method's name, then the input: the elements of a
		/// JSON array of strings, or else the input as one parameter (none when empty).
		/// </summary>
		public static List<string> SplitInput(string methodName, string input)
		{
			var result = new List<string> { methodName };
			if (string.IsNullOrEmpty(input))
				return result;
			string trimmed = input.Trim();
			if (trimmed.StartsWith("["))
			{
				try
				{
					foreach (var token in JArray.Parse(trimmed))
						result.Add(token.Type == JTokenType.String || token.Type == JTokenType.Null ? (string)token : token.ToString(Newtonsoft.Json.Formatting.None));
					return result;
				}
				catch (Newtonsoft.Json.JsonException)
				{
					// Not a JSON array: the input is one parameter.
				}
			}
			result.Add(input);
			return result;
		}
	}

	/// <summary>
	/// The environment of an event handler or vault extension method.
	/// </summary>
	public class EventHandlerEnvironment : EnvironmentBase
	{
		/// <summary>
		/// The raw environment this one was built from.
		/// </summary>
		public ScriptEnvironment ScriptEnvironment { get; set; }

		public MFEventHandlerType EventType { get; set; }

		/// <summary>
		/// Same as <see cref="EventType"/>.
		/// </summary>
		public MFEventHandlerType Type => EventType;

		/// <summary>
		/// The object version of the event (with its properties).
		/// </summary>
		public ObjVerEx ObjVerEx { get; set; }

		public ObjVer ObjVer { get; set; }

		public ObjectVersion ObjectVersion { get; set; }

		public PropertyValues PropertyValues { get; set; }

		public UserAccount UserAccount { get; set; }

		public LoginAccount LoginAccount { get; set; }

		public UserGroupAdmin UserGroupAdmin { get; set; }

		/// <summary>
		/// For a vault extension method: its name.
		/// </summary>
		public string VaultExtensionMethodName { get; set; }

		/// <summary>
		/// For a vault extension method: the input as sent.
		/// </summary>
		public string Input { get; set; }

		/// <summary>
		/// For a vault extension method: [0] the method's name, then the input split as in
		/// <see cref="ScriptEnvironment.SplitInput"/>.
		/// </summary>
		public List<string> InputParams { get; set; }

		/// <summary>
		/// Values kept for the duration of one vault transaction.
		/// </summary>
		public NamedValues TransactionCache { get; set; }
	}

	/// <summary>
	/// The result of a vault extension method.
	/// </summary>
	public class ScriptResult
	{
		public ScriptResult()
		{
		}

		public ScriptResult(string output)
		{
			Output = output;
		}

		public string Output { get; set; }
	}
}
