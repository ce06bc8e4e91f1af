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
	/// Runs work in a transaction of the given vault.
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
			v.RunInTransaction(() => work(v));
		}

		public T Run<T>(Func<Vault, T> work)
		{
			var v = vault();
			T result = default(T);
			v.RunInTransaction(() => { result = work(v); });
			return result;
		}
	}
}
