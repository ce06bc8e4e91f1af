// Stand-in for the application framework (CyviRel.VAF): running work in a vault transaction.
using System;
using CyviRelAPI;

namespace CyviRel.VAF.Core
{
	/// <summary>
	/// Runs work in a vault transaction: if the work throws, its changes to the vault are undone.
	/// </summary>
	public interface IVaultTransactionRunner
	{
		void Run(Action<Vault> work);

		T Run<T>(Func<Vault, T> work);
	}

	/// <summary>
	/// Runs work in a transaction of its own on the given vault: it does not join a transaction that is open (a task's,
	/// an event's), and what it changed is committed when it ends.
	/// </summary>
	public class VaultTransactionRunner : IVaultTransactionRunner
	{
		private readonly Func<Vault> vault;

		public VaultTransactionRunner(Func<Vault> vault)
		{
			this.vault = vault ?? throw new ArgumentNullException(nameof(vault));
		}

		public void Run(Action<Vault> work)
		{
			var v = vault();
			v.RunInNewTransaction(() => work(v));
		}

		public T Run<T>(Func<Vault, T> work)
		{
			var v = vault();
			T result = default(T);
			v.RunInNewTransaction(() => { result = work(v); });
			return result;
		}
	}
}
