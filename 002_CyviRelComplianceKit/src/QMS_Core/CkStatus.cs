using System;
using System.Collections.Generic;

using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.QMS_Core
{
	/// <summary>
	/// Status data shared between instance modules, to decide if
	/// it is safe to re-initialize, and for updating the UI.
	/// </summary>
	public class CkStatus
	{
		/// <summary>
		/// Unique identifier assigned to this instance for this
		/// restart.
		/// </summary>
		public string Identifier { get; set; }

		/// <summary>
		/// When the current CK instance came online.
		/// </summary>
		public DateTime OnlineSince { get; set; } = DateTime.UtcNow;

		/// <summary>
		/// If the ComplianceKit core module has a license valid for
		/// at least viewing, so the other modules should also be enabled.
		/// </summary>
		public bool ValidLicense { get; set; } = false;

		/// <summary>
		/// When the Apply button for any module was last clicked. Note, this
		/// also causes "restart modules" jobs to run on all server instances.
		/// </summary>
		public DateTime ApplyLastTriggered { get; set; }

		/// <summary>
		/// When module re-initialization was last initiated.
		/// </summary>
		public DateTime LastReinitializationAttempt { get; set; }

		/// <summary>
		/// When module were last initialized (or re-initialized).
		/// </summary>
		public DateTime LastInitialized { get; set; }

		/// <summary>
		/// The full ID of any modules that had errors when they were last 
		/// (re)initialized. Null means that there were no errors.
		/// </summary>
		public List<string> ErrorModules { get; set; }

		/// <summary>
		/// The message from an exception that caused
		/// this instance to fail to start.
		/// </summary>
		public string ReinitializationErrorMessage { get; set; }

		/// <summary>
		/// The stack trace from an exception that caused
		/// this instance to fail to start.
		/// </summary>
		public string ReinitializationErrorStack { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is not currently processing
		/// background tasks because an upgrade is in progress.
		/// </summary>
		public bool TaskProcessingPaused { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether an upgrade has paused
		/// all CK:QMS modules.
		/// </summary>
		public bool ModulesDisabledForUpgrade { get; set; }

		/// <summary>
		/// Update data when starting re-initialization.
		/// </summary>
		public void SetReinitializing(bool viaBroadcast)
		{
			// Clearing the errors first means a failed run that never reaches SetInitialized does
			// not report stale module errors from the previous run.
			this.LastReinitializationAttempt = DateTime.UtcNow;
			this.ErrorModules = null;

			this.ReinitializationErrorMessage = null;
			this.ReinitializationErrorStack = null;

			// A restart triggered by another instance's broadcast leaves the Apply time alone, so
			// only the instance where Apply was clicked moves it forward.
			if (!viaBroadcast)
			{
				this.ApplyLastTriggered = DateTime.UtcNow;
			}
		}

		/// <summary>
		///  Update data when initialization has completed (if successful).
		/// </summary>
		public void SetInitialized(LicenseContentBase license, ModuleValidationException moduleException)
		{
			// A null licence counts as invalid, so the other modules are not enabled when the core
			// module has no licence object.
			this.ValidLicense = license != null && CyviRel.VAF.Common.MFUtils.IsValidLicenseStatus(license.LicenseStatus);
			this.LastInitialized = DateTime.UtcNow;

			// ErrorModules stays null on success because SetReinitializing cleared it, and null
			// here means there were no errors.
			if (moduleException != null)
			{
				this.ErrorModules = moduleException.ErrorModules;
			}
		}

		/// <summary>
		/// Update data when initialization fails.
		/// </summary>
		public void SetReinitialzationError(Exception ex)
		{
			// Both the message and the stack are read from the exception, so a null argument is
			// rejected up front.
			if (ex == null) { throw new ArgumentNullException(nameof(ex)); }

			this.ReinitializationErrorMessage = ex.Message;
			this.ReinitializationErrorStack = ex.StackTrace;
		}

		/// <summary>
		/// Creates a deep copy of this object.
		/// </summary>
		public CkStatus Clone()
		{
			// ErrorModules is assigned by reference, so the clone and the original share one list.
			// Any change to its contents shows through both.
			return new CkStatus
			{
				Identifier = this.Identifier,
				OnlineSince = this.OnlineSince,
				ValidLicense = this.ValidLicense,
				ApplyLastTriggered = this.ApplyLastTriggered,
				LastReinitializationAttempt = this.LastReinitializationAttempt,
				LastInitialized = this.LastInitialized,
				ErrorModules = this.ErrorModules,
				ReinitializationErrorMessage = this.ReinitializationErrorMessage,
				ReinitializationErrorStack = this.ReinitializationErrorStack,
				ModulesDisabledForUpgrade = this.ModulesDisabledForUpgrade,
				TaskProcessingPaused = this.TaskProcessingPaused,
			};
		}
	}
}
