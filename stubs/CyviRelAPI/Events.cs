// Stand-in for the document server's API (CyviRelAPI): the contract between the in-memory server and
// the application attached to a vault. Every vault operation raises its MFEventHandlerType events to
// Vault.EventSink; Before* events come before the change is kept, and an exception from any handler
// rejects the operation and leaves the vault as it was.
using System;

namespace CyviRelAPI
{
	/// <summary>The application attached to a vault.</summary>
	public interface IVaultEventSink
	{
		void HandleVaultEvent(VaultEventArgs e);
	}

	/// <summary>One event raised by the server.</summary>
	public class VaultEventArgs
	{
		public MFEventHandlerType EventType { get; set; }
		/// <summary>The acting user's view of the vault.</summary>
		public Vault Vault { get; set; }
		public ObjVer ObjVer { get; set; }
		public ObjectVersion ObjectVersion { get; set; }
		public PropertyValues PropertyValues { get; set; }
		public int CurrentUserID { get; set; }
		public string ExtensionMethodName { get; set; }
		public string Input { get; set; }
		public string Output { get; set; }
		public UserAccount UserAccount { get; set; }
		public LoginAccount LoginAccount { get; set; }
		public UserGroupAdmin UserGroupAdmin { get; set; }
		public string ActivityID { get; set; }
		/// <summary>The values the application keeps for the duration of the transaction the event belongs to.</summary>
		public NamedValues TransactionCache { get; set; }
		/// <summary>The value list and item of value list item events.</summary>
		public ValueListItem ValueListItem { get; set; }
		/// <summary>The file of file upload events.</summary>
		public FileVer FileVer { get; set; }
		/// <summary>Check-in-changes events raised by the creation of an object checked in.</summary>
		public bool ByCreation { get; set; }
	}
}
