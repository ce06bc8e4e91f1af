// Stand-in for the application framework (CyviRel.VAF): the attributes that mark event handlers and vault extension
// methods on the application and its modules; the application base finds them and calls the methods.
using System;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// Extra conditions on the events delivered to an event handler.
	/// </summary>
	[Flags]
	public enum MFEventFilterOptions
	{
		/// <summary>
		/// No extra condition.
		/// </summary>
		None = 0,

		/// <summary>
		/// Only events caused by a user (not by the server itself: user ID above 0).
		/// </summary>
		UserInitiatedOnly = 1,

		/// <summary>
		/// Not the events raised by a new object's creation.
		/// </summary>
		NonCreationEventsOnly = 2,

		/// <summary>
		/// Also events raised by other handlers' changes (always the case here).
		/// </summary>
		DirectAndIndirectEvents = 4,

		/// <summary>
		/// The command state as the server reports it (always the case here).
		/// </summary>
		MFExactCommandState = 8,

		/// <summary>
		/// The framework's default: no extra condition.
		/// </summary>
		Default = None,

		/// <summary>
		/// All events: no extra condition.
		/// </summary>
		All = None,
	}

	/// <summary>
	/// Marks a method (void M(EventHandlerEnvironment env)) as the handler of a vault event.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
	public class EventHandlerAttribute : Attribute
	{
		public EventHandlerAttribute(MFEventHandlerType eventType)
		{
			EventType = eventType;
		}

		public MFEventHandlerType EventType { get; }

		/// <summary>
		/// Only objects of this type (alias, GUID, ID or MFBuiltInObjectType).
		/// </summary>
		public object ObjectType { get; set; }

		/// <summary>
		/// Only objects of this class (alias, GUID or ID).
		/// </summary>
		public object Class { get; set; }

		/// <summary>
		/// Handlers with a higher priority run first.
		/// </summary>
		public int Priority { get; set; }

		public MFEventFilterOptions FilterOptions { get; set; }
	}

	/// <summary>
	/// Marks a method (string M(EventHandlerEnvironment env)) as a vault extension method with the given name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
	public class VaultExtensionMethodAttribute : Attribute
	{
		public VaultExtensionMethodAttribute(string filter)
		{
			Filter = filter;
		}

		/// <summary>
		/// The method's name.
		/// </summary>
		public string Filter { get; }

		/// <summary>
		/// The vault access the caller needs.
		/// </summary>
		public MFVaultAccess RequiredVaultAccess { get; set; } = MFVaultAccess.MFVaultAccessNone;

		/// <summary>
		/// Kept for the configuration tools (no effect here).
		/// </summary>
		public bool HasSeparateEventHandlerProxy { get; set; } = true;
	}
}
