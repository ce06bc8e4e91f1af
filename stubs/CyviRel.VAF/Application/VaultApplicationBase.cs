// Stand-in for the application framework (CyviRel.VAF): the vault application base classes. The server attaches the
// application to a vault (CyviRelAPI.IVaultEventSink); the base turns each server event into an environment, checks
// that the application is in a stable state, and calls the [EventHandler] and [VaultExtensionMethod] methods of the
// application and of its modules. Its start-up steps are public so that tests and tries can run them one by one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Common.ApplicationTaskQueue;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using CyviRel.VAF.MetadataCache;
using CyviRel.VAF.Module;
using CyviRelAPI;

namespace CyviRel.VAF
{
	/// <summary>
	/// Where the application is in its life.
	/// </summary>
	public enum ApplicationRunningStatus
	{
		NotStarted = 0,
		Initializing = 1,
		ApplicationRunning = 2,
		Stopping = 3,
		Stopped = 4,
		Error = 5,
	}

	/// <summary>
	/// Marks an application that offers vault extension methods.
	/// </summary>
	public interface IUsesVaultExtensionMethods
	{
	}

	/// <summary>
	/// Records execution steps for diagnostics.
	/// </summary>
	public interface IExecutionTrace
	{
		void TraceBeforeEvent(string activityId, string eventName);

		void TraceAfterEvent(string activityId, string eventName, string error = null);

		void TraceCustomEvent(string activityId, string eventName);
	}

	/// <summary>
	/// Writes execution steps to the event log reporting.
	/// </summary>
	public class ExecutionTrace : IExecutionTrace
	{
		public void TraceBeforeEvent(string activityId, string eventName)
		{
			System.Diagnostics.Trace.WriteLine($"[{activityId}] start {eventName}");
		}

		public void TraceAfterEvent(string activityId, string eventName, string error = null)
		{
			System.Diagnostics.Trace.WriteLine($"[{activityId}] end {eventName}" + (error == null ? "" : ": " + error));
		}

		public void TraceCustomEvent(string activityId, string eventName)
		{
			System.Diagnostics.Trace.WriteLine($"[{activityId}] {eventName}");
		}
	}

	/// <summary>
	/// The event types an application registers with the vault.
	/// </summary>
	public class EventHandlers
	{
		public EventHandlers(IEnumerable<MFEventHandlerType> eventTypes)
		{
			EventTypes = new HashSet<MFEventHandlerType>(eventTypes ?? Enumerable.Empty<MFEventHandlerType>());
		}

		public HashSet<MFEventHandlerType> EventTypes { get; }

		public bool Contains(MFEventHandlerType eventType)
		{
			return EventTypes.Contains(eventType);
		}
	}

	/// <summary>
	/// What an application offers (to modules and helpers).
	/// </summary>
	public interface IVaultApplication
	{
		Vault PermanentVault { get; }

		IConfigurationStorage ConfigurationStorage { get; }

		IMetadataStructureValidator MetadataStructureValidator { get; }

		TaskManager TaskManager { get; }

		TaskQueueManager TaskQueueManager { get; }

		string EventSourceIdentifier { get; }

		IVaultTransactionRunner GetTransactionRunner();
	}

	/// <summary>
	/// A registered event handler method.
	/// </summary>
	public class EventHandlerMethod
	{
		public object Target { get; set; }
		public MethodInfo Method { get; set; }
		public EventHandlerAttribute Attribute { get; set; }

		public override string ToString()
		{
			return $"{Attribute.EventType}: {Method.DeclaringType?.Name}.{Method.Name}";
		}
	}

	/// <summary>
	/// A registered vault extension method.
	/// </summary>
	public class VaultExtensionMethodRegistration
	{
		public object Target { get; set; }
		public MethodInfo Method { get; set; }
		public VaultExtensionMethodAttribute Attribute { get; set; }
	}

	/// <summary>
	/// The base of vault applications.
	/// </summary>
	public abstract class VaultApplicationBase : IVaultEventSink, IVaultApplication
	{
		/// <summary>
		/// The registered event handlers, in calling order.
		/// </summary>
		protected List<EventHandlerMethod> eventHandlerMethods = new List<EventHandlerMethod>();

		/// <summary>
		/// The registered vault extension methods by name.
		/// </summary>
		protected Dictionary<string, VaultExtensionMethodRegistration> vaultExtensionMethods = new Dictionary<string, VaultExtensionMethodRegistration>(StringComparer.Ordinal);

		private EventHandlers registeredEventHandlers;

		private readonly Dictionary<string, Func<EventHandlerEnvironment, string>> customVaultExtensionMethods = new Dictionary<string, Func<EventHandlerEnvironment, string>>(StringComparer.Ordinal);

		protected VaultApplicationBase()
		{
			ApplicationDefinition.Set(GetType().Assembly);
			ServerGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
		}

		#region properties

		/// <summary>
		/// The vault the application was started with (the server's own view).
		/// </summary>
		public Vault PermanentVault { get; protected set; }

		public IConfigurationStorage ConfigurationStorage { get; protected set; }

		public IMetadataStructureValidator MetadataStructureValidator { get; protected set; }

		public TaskManager TaskManager { get; protected set; }

		public TaskQueueManager TaskQueueManager { get; protected set; }

		public IExecutionTrace ExecutionTracer { get; protected set; } = new ExecutionTrace();

		public ApplicationRunningStatus ApplicationRunningStatus { get; protected set; } = ApplicationRunningStatus.NotStarted;

		/// <summary>
		/// The application's licence manager (the licence server's stand-in: never valid).
		/// </summary>
		public LicenseManagerBase License { get; set; }

		/// <summary>
		/// Kept from the application's settings (the stand-in never ends the process).
		/// </summary>
		public bool KillProcessOnStartOperationsException { get; set; }

		/// <summary>
		/// The event source name for the event log.
		/// </summary>
		public virtual string EventSourceIdentifier => GetType().FullName;

		/// <summary>
		/// The ID of this server instance.
		/// </summary>
		public string ServerGuid { get; }

		public MetadataStructureCache MetadataStructureCache { get; private set; }

		protected IMetadataStructureCacheEventSink MetadataStructureCacheEventSink { get; private set; }

		/// <summary>
		/// The registered event handlers.
		/// </summary>
		public IReadOnlyList<EventHandlerMethod> EventHandlerMethods => eventHandlerMethods.ToList();

		/// <summary>
		/// The names of the registered vault extension methods.
		/// </summary>
		public IEnumerable<string> VaultExtensionMethodNames => vaultExtensionMethods.Keys.ToList();

		#endregion

		#region the server's calls

		/// <summary>
		/// The server installs the application into a vault.
		/// </summary>
		public virtual void Install(Vault vault)
		{
			InstallApplication(vault);
		}

		/// <summary>
		/// Installation work (default: none).
		/// </summary>
		protected virtual void InstallApplication(Vault vault)
		{
		}

		/// <summary>
		/// The server removes the application from a vault.
		/// </summary>
		public virtual void Uninstall(Vault vault)
		{
		}

		/// <summary>
		/// The server starts the application for a vault: attaches it to the vault's events, runs InitializeImpl and
		/// then StartOperations.
		/// </summary>
		public virtual void Initialize(Vault vault)
		{
			if (vault == null)
				throw new ArgumentNullException(nameof(vault));
			PermanentVault = vault;
			vault.EventSink = this;
			try
			{
				InitializeImpl(vault);
			}
			catch (Exception)
			{
				ApplicationRunningStatus = ApplicationRunningStatus.Error;
				throw;
			}
			StartOperations(vault);
		}

		/// <summary>
		/// The application's initialization; the base runs the framework's part (<see cref="InitializeFramework"/>).
		/// </summary>
		protected virtual void InitializeImpl(Vault vault)
		{
			InitializeFramework(vault);
		}

		/// <summary>
		/// The server stops the application.
		/// </summary>
		public virtual void Uninitialize(Vault vault)
		{
			ApplicationRunningStatus = ApplicationRunningStatus.Stopping;
			StopFramework();
			if (vault != null && ReferenceEquals(vault.EventSink, this))
				vault.EventSink = null;
			ApplicationRunningStatus = ApplicationRunningStatus.Stopped;
		}

		/// <summary>
		/// Starts the application's operations after a successful initialization: StartApplication, then the task
		/// queue processing.
		/// </summary>
		public virtual void StartOperations(Vault vault)
		{
			StartApplication();
			StartTaskQueueProcessing();
			ApplicationRunningStatus = ApplicationRunningStatus.ApplicationRunning;
		}

		/// <summary>
		/// The application's start work (default: none).
		/// </summary>
		protected virtual void StartApplication()
		{
		}

		/// <summary>
		/// Lets the task queues be processed.
		/// </summary>
		/// <returns>True if processing was enabled.</returns>
		protected virtual bool StartTaskQueueProcessing()
		{
			if (TaskQueueManager == null)
				return false;
			TaskQueueManager.EnableTaskPolling(true, true);
			return true;
		}

		/// <summary>
		/// The server hands over a licence.
		/// </summary>
		public virtual void SetApplicationLicense(string license)
		{
			License?.Load(license, PermanentVault);
		}

		/// <summary>
		/// The server tells about a vault action (default: nothing to do).
		/// </summary>
		public virtual void VaultActionNotification(string action, string data)
		{
		}

		/// <summary>
		/// CyviRelAPI.IVaultEventSink: the server raises an event (or an extension method call) to the application.
		/// </summary>
		public void HandleVaultEvent(VaultEventArgs e)
		{
			var scriptEnvironment = new ScriptEnvironment(e);
			if (IsExtensionMethodEvent(e.EventType))
			{
				var result = ExecuteVaultExtensionMethod(scriptEnvironment);
				e.Output = result?.Output;
				return;
			}
			var env = GetEventHandlerEnvironment(scriptEnvironment);
			AssertApplicationInStableState(env);
			CallEventHandlers(env);
		}

		/// <summary>
		/// Runs a vault extension method call: environment, stable-state check, the method.
		/// </summary>
		public virtual ScriptResult ExecuteVaultExtensionMethod(ScriptEnvironment environment)
		{
			var env = GetEventHandlerEnvironment(environment);
			AssertApplicationInStableState(env);
			return CallVaultExtensionMethod(env);
		}

		#endregion

		#region overridable parts

		/// <summary>
		/// Builds the environment of an event.
		/// </summary>
		protected virtual EventHandlerEnvironment GetEventHandlerEnvironment(ScriptEnvironment scriptEnv)
		{
			return ScriptEnvironment.GetEventHandlerEnvironment(scriptEnv);
		}

		/// <summary>
		/// Throws if the application may not handle the event now (the base: not while it is not running).
		/// </summary>
		protected virtual void AssertApplicationInStableState(EnvironmentBase env)
		{
			AssertFrameworkRunning();
		}

		/// <summary>
		/// The configuration storage (default: JSON in named value storage).
		/// </summary>
		protected virtual IConfigurationStorage CreateConfigurationStorage()
		{
			return new ConfigurationStorageInVault();
		}

		protected virtual IMetadataStructureValidator CreateMetadataStructureValidator()
		{
			return new ModuleConfigurationValidator();
		}

		protected virtual IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(Vault vault, IMetadataStructureCacheUpdate cache)
		{
			return new MetadataStructureCacheEventSink(cache);
		}

		/// <summary>
		/// Validates the application's own structure references (its [MF*] members).
		/// </summary>
		protected virtual ValidationResultBase ValidateMetadataStructure(Vault vault)
		{
			var result = new ValidationResultForValidation();
			MetadataStructureValidator?.ValidateItem(vault, null, this, result);
			return result;
		}

		/// <summary>
		/// Registers the event types the application handles with the vault.
		/// </summary>
		/// <returns>False if the registration was not made (then no events are handled).</returns>
		protected virtual bool SetEventHandlers(Vault vault, EventHandlers eventHandlers)
		{
			registeredEventHandlers = eventHandlers;
			return true;
		}

		/// <summary>
		/// Reads the vault's structure anew.
		/// </summary>
		public virtual void ReinitializeMetadataStructureCache(Vault vault)
		{
			MetadataStructureCache = MetadataStructureCache.GetVaultCache(vault, true);
			MetadataStructureCacheEventSink = CreateMetadataStructureCacheEventSink(vault, MetadataStructureCache);
		}

		/// <summary>
		/// The vault view the application works with (the same vault in the in-memory server).
		/// </summary>
		public Vault ConvertToLocalVault(Vault vault)
		{
			return MFUtils.ConvertToLocalVault(vault, false);
		}

		public IVaultTransactionRunner GetTransactionRunner()
		{
			return new VaultTransactionRunner(() => PermanentVault);
		}

		/// <summary>
		/// The objects whose attributed methods the framework registers (the base: the application itself).
		/// </summary>
		protected virtual IEnumerable<object> GetHandlerOwners()
		{
			yield return this;
		}

		/// <summary>
		/// The methods of an owner with the attribute (the base: every instance method with it).
		/// </summary>
		protected virtual IEnumerable<MethodInfo> GetHandlerMethods<T>(object owner) where T : Attribute
		{
			return owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(m => m.IsDefined(typeof(T), true));
		}

		/// <summary>
		/// Registers a vault extension method that is not an attributed method (e.g. of an admin configuration
		/// manager); it stays registered when the handlers are registered again.
		/// </summary>
		public void RegisterVaultExtensionMethod(string name, Func<EventHandlerEnvironment, string> method)
		{
			lock (customVaultExtensionMethods)
				customVaultExtensionMethods[name] = method ?? throw new ArgumentNullException(nameof(method));
		}

		#endregion

		#region steps (public: used by tests and tries)

		/// <summary>
		/// The framework's initialization (what the base InitializeImpl does; the application's own checks, such as
		/// the licence, come before it in the application's InitializeImpl): configuration storage, structure
		/// validator, task managers, structure cache, application structure validation, handler registration.
		/// Used by tests and tries to start the application behind its own checks; the server's start calls it
		/// only through InitializeImpl.
		/// </summary>
		public virtual void InitializeFramework(Vault vault)
		{
			if (vault == null)
				throw new ArgumentNullException(nameof(vault));
			ApplicationRunningStatus = ApplicationRunningStatus.Initializing;
			PermanentVault = vault;
			ConfigurationStorage = ConfigurationStorage ?? CreateConfigurationStorage();
			MetadataStructureValidator = MetadataStructureValidator ?? CreateMetadataStructureValidator();
			TaskQueueManager = TaskQueueManager ?? new TaskQueueManager(vault);
			TaskManager = new TaskManager(vault, ServerGuid, TaskQueueManager);
			ReinitializeMetadataStructureCache(vault);
			ValidateMetadataStructure(vault);
			RegisterHandlers(vault);
			ApplicationRunningStatus = ApplicationRunningStatus.ApplicationRunning;
		}

		/// <summary>
		/// Registers the event handlers, vault extension methods, task queues and processors and broadcast processors
		/// of the handler owners, then the event types with the vault (SetEventHandlers).
		/// </summary>
		protected void RegisterHandlers(Vault vault)
		{
			eventHandlerMethods = new List<EventHandlerMethod>();
			vaultExtensionMethods = new Dictionary<string, VaultExtensionMethodRegistration>(StringComparer.Ordinal);
			foreach (var owner in GetHandlerOwners())
			{
				foreach (var method in GetHandlerMethods<EventHandlerAttribute>(owner))
					foreach (var attribute in method.GetCustomAttributes<EventHandlerAttribute>(true))
						eventHandlerMethods.Add(new EventHandlerMethod { Target = owner, Method = method, Attribute = attribute });
				foreach (var method in GetHandlerMethods<VaultExtensionMethodAttribute>(owner))
					foreach (var attribute in method.GetCustomAttributes<VaultExtensionMethodAttribute>(true))
						vaultExtensionMethods[attribute.Filter] = new VaultExtensionMethodRegistration { Target = owner, Method = method, Attribute = attribute };
				TaskManager.Register(owner, GetHandlerMethods<TaskProcessorAttribute>(owner), GetHandlerMethods<BroadcastProcessorAttribute>(owner));
			}
			// Higher priority first; equal priorities keep their registration order.
			eventHandlerMethods = eventHandlerMethods.Select((h, i) => new { h, i }).OrderByDescending(x => x.h.Attribute.Priority).ThenBy(x => x.i).Select(x => x.h).ToList();
			if (!SetEventHandlers(vault, new EventHandlers(eventHandlerMethods.Select(h => h.Attribute.EventType))))
				registeredEventHandlers = new EventHandlers(null);
		}

		/// <summary>
		/// Stops the framework's part: task processing, handlers.
		/// </summary>
		protected virtual void StopFramework()
		{
			TaskManager?.ShutdownAsync();
			TaskQueueManager?.EnableTaskPolling(false, false);
			eventHandlerMethods = new List<EventHandlerMethod>();
		}

		/// <summary>
		/// Delivers a server event to the handlers as HandleVaultEvent does, without the application's
		/// AssertApplicationInStableState (the framework's own running check still applies); for an extension
		/// method the result goes to e.Output. Used by tests and tries to run the handlers behind the application's
		/// own checks (such as the licence); the server's events go through HandleVaultEvent.
		/// </summary>
		public void DispatchVaultEvent(VaultEventArgs e)
		{
			var scriptEnvironment = new ScriptEnvironment(e);
			if (IsExtensionMethodEvent(e.EventType))
			{
				e.Output = DispatchScriptEnvironment(scriptEnvironment)?.Output;
				return;
			}
			DispatchScriptEnvironment(scriptEnvironment);
		}

		/// <summary>
		/// Delivers an event or extension method call given as a script environment, without the application's
		/// AssertApplicationInStableState. Used by tests and tries (see <see cref="DispatchVaultEvent"/>).
		/// </summary>
		public ScriptResult DispatchScriptEnvironment(ScriptEnvironment environment)
		{
			var env = GetEventHandlerEnvironment(environment);
			AssertFrameworkRunning();
			if (env.EventType == MFEventHandlerType.MFEventHandlerExternalMethod || IsExtensionMethodEvent(env.EventType))
				return CallVaultExtensionMethod(env);
			CallEventHandlers(env);
			return null;
		}

		/// <summary>
		/// An event sink that hands the vault's events to <see cref="DispatchVaultEvent"/> (set it as the vault's
		/// EventSink after <see cref="InitializeFramework"/>). Used by tests and tries only; the server's start
		/// attaches the application itself.
		/// </summary>
		public IVaultEventSink CreateDispatchingEventSink()
		{
			return new DispatchingEventSink(this);
		}

		private sealed class DispatchingEventSink : IVaultEventSink
		{
			private readonly VaultApplicationBase application;

			public DispatchingEventSink(VaultApplicationBase application)
			{
				this.application = application;
			}

			public void HandleVaultEvent(VaultEventArgs e)
			{
				application.DispatchVaultEvent(e);
			}
		}

		#endregion

		#region dispatch

		private static bool IsExtensionMethodEvent(MFEventHandlerType type)
		{
			return type == MFEventHandlerType.MFEventHandlerVaultExtensionMethod || type == MFEventHandlerType.MFEventHandlerExternalMethod;
		}

		/// <summary>
		/// Throws unless the framework has been initialized.
		/// </summary>
		protected void AssertFrameworkRunning()
		{
			if (ApplicationRunningStatus != ApplicationRunningStatus.ApplicationRunning && ApplicationRunningStatus != ApplicationRunningStatus.Initializing)
				throw new InvalidOperationException("The application is not running (" + ApplicationRunningStatus + ").");
		}

		/// <summary>
		/// Calls the event handlers registered for the environment's event whose filters match.
		/// </summary>
		protected virtual void CallEventHandlers(EventHandlerEnvironment env)
		{
			if (registeredEventHandlers != null && !registeredEventHandlers.Contains(env.EventType))
				return;
			foreach (var handler in eventHandlerMethods.ToList())
			{
				if (handler.Attribute.EventType != env.EventType || !Matches(handler.Attribute, env))
					continue;
				Invoke(handler.Target, handler.Method, env);
			}
		}

		private bool Matches(EventHandlerAttribute attribute, EventHandlerEnvironment env)
		{
			if (attribute.ObjectType != null)
			{
				var objType = MFIdentifier.From(attribute.ObjectType);
				if (env.ObjVer == null || objType == null)
					return false;
				if (!objType.IsResolved && !objType.IsID)
					objType.Resolve(env.Vault ?? PermanentVault, typeof(ObjType), false);
				if (env.ObjVer.Type != objType.ID)
					return false;
			}
			if (attribute.Class != null)
			{
				var cls = MFIdentifier.From(attribute.Class);
				if (env.ObjVerEx == null || cls == null)
					return false;
				if (!cls.IsResolved && !cls.IsID)
					cls.Resolve(env.Vault ?? PermanentVault, typeof(ObjectClass), false);
				if (env.ObjVerEx.Class != cls.ID)
					return false;
			}
			var options = attribute.FilterOptions;
			if ((options & MFEventFilterOptions.UserInitiatedOnly) != 0 && env.CurrentUserID <= 0)
				return false;
			// The check-in-changes events that a creation checked in raises are left out; the creation events and the
			// later events on the first version (the first check-in of an object created checked out) are not.
			if ((options & MFEventFilterOptions.NonCreationEventsOnly) != 0 && env.ScriptEnvironment?.EventArgs?.ByCreation == true)
				return false;
			return true;
		}

		/// <summary>
		/// Calls the extension method named in the environment (or, when the call has no name, in InputParams[0]).
		/// </summary>
		protected virtual ScriptResult CallVaultExtensionMethod(EventHandlerEnvironment env)
		{
			string name = env.VaultExtensionMethodName ?? env.InputParams?.FirstOrDefault();
			if (name != null && !vaultExtensionMethods.ContainsKey(name))
			{
				Func<EventHandlerEnvironment, string> custom;
				lock (customVaultExtensionMethods)
					customVaultExtensionMethods.TryGetValue(name, out custom);
				if (custom != null)
					return new ScriptResult(custom(env));
			}
			if (name == null || !vaultExtensionMethods.TryGetValue(name, out var registration))
				throw new InvalidOperationException("Unknown vault extension method \"" + name + "\".");
			var required = registration.Attribute.RequiredVaultAccess;
			if (required != MFVaultAccess.MFVaultAccessNone && env.CurrentUserID > 0 && env.CurrentUserSessionInfo != null
				&& !env.CurrentUserSessionInfo.CheckVaultAccess(required))
				throw new UnauthorizedAccessException("The user may not call \"" + name + "\" (" + required + " needed).");
			var result = Invoke(registration.Target, registration.Method, env);
			return new ScriptResult(result as string ?? result?.ToString());
		}

		private static object Invoke(object target, MethodInfo method, EventHandlerEnvironment env)
		{
			ScriptEnvironment.HandlerDepth++;
			try
			{
				var parameters = method.GetParameters();
				return method.Invoke(target, parameters.Length == 0 ? new object[0] : new object[] { env });
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
			finally
			{
				ScriptEnvironment.HandlerDepth--;
			}
		}

		#endregion
	}
}
