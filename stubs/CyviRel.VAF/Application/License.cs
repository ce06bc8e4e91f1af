// Stand-in for the application framework's licence classes (CyviRel.VAF), standing in for the licence server: no
// licence can be evaluated here. The status is never valid, Evaluate always throws and there is no licence content.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.VAF
{
	/// <summary>
	/// Thrown when a licence is not valid.
	/// </summary>
	public class LicenseException : Exception
	{
		public LicenseException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// Holds the keys a licence would be decoded with. Nothing is decoded here.
	/// </summary>
	public class LicenseDecoder
	{
		public enum EncMode
		{
			OneKey = 0,
			TwoKey = 1,
		}

		public LicenseDecoder(EncMode mode)
		{
			Mode = mode;
		}

		public EncMode Mode { get; }

		public string MainKey { get; set; }

		public string AltKey { get; set; }
	}

	/// <summary>
	/// The application's licence manager (the licence server's stand-in: it always refuses).
	/// </summary>
	public abstract class LicenseManagerBase
	{
		/// <summary>
		/// The licence text last loaded (kept; never evaluated).
		/// </summary>
		public string LicenseText { get; private set; }

		public LicenseDecoder Decoder { get; set; }

		public DateTime ApplicationBuildDate { get; set; }

		/// <summary>
		/// Never valid: no licence can be evaluated.
		/// </summary>
		public MFApplicationLicenseStatus LicenseStatus => string.IsNullOrEmpty(LicenseText)
			? MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled
			: MFApplicationLicenseStatus.MFLicenseInvalid;

		/// <summary>
		/// Always false.
		/// </summary>
		public bool HasContent => false;

		/// <summary>
		/// Evaluates the licence for the vault: always throws, no licence can be validated here.
		/// </summary>
		public void Evaluate(Vault vault)
		{
			throw new LicenseException("The licence is not valid: no licence can be validated here (" + LicenseStatus + ").");
		}

		/// <summary>
		/// Keeps the licence text (it is not decoded).
		/// </summary>
		public void Load(string license, Vault vault)
		{
			LicenseText = license;
		}

		/// <summary>
		/// The licence content: none.
		/// </summary>
		public T Content<T>() where T : LicenseContentBase
		{
			return null;
		}

		public override string ToString()
		{
			return "Licence status: " + LicenseStatus;
		}
	}

	/// <summary>
	/// A licence manager with a typed content (always without content here).
	/// </summary>
	public abstract class LicenseManagerBase<TContent> : LicenseManagerBase where TContent : LicenseContentBase
	{
		/// <summary>
		/// The licence content: none.
		/// </summary>
		public TContent AccessContent()
		{
			return null;
		}
	}
}

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// The content of a licence. There is none here: every licence is empty.
	/// </summary>
	[DataContract]
	public class LicenseContentBase
	{
		protected DateTime licenseExpireDateTime = DateTime.MinValue;
		protected DateTime maintenanceExpireDateTime = DateTime.MinValue;

		public bool IsEmpty => true;

		public MFApplicationLicenseStatus LicenseStatus => MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;

		[DataMember] public string Description { get; set; }
		[DataMember] public string LicensedTo { get; set; }
		[DataMember] public string LicenseExpireDate { get; set; }
		[DataMember] public string MaintenanceExpireDate { get; set; }
		[DataMember] public string CyviRelSerialNumber { get; set; }
		[DataMember] public List<string> Vaults { get; set; } = new List<string>();
		[DataMember] public List<string> Modules { get; set; } = new List<string>();
		[DataMember] public int NamedUsers { get; set; } = -1;
		[DataMember] public int ConcurrentUsers { get; set; } = -1;
		[DataMember] public int ReadOnlyUsers { get; set; } = -1;
		public List<string> Errors { get; } = new List<string>();
		public List<string> Infos { get; } = new List<string>();
	}
}
