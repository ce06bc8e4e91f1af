// Stand-in for the application framework (CyviRel.VAF): MFUtils, helpers around object version strings, licence
// status, server errors and workflow structure.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// Helpers used all over the application code.
	/// </summary>
	public static class MFUtils
	{
		private static readonly Regex ObjVerPattern = new Regex(@"^\(?\s*(-?\d+)\s*[-,:]\s*(-?\d+)\s*(?:[-,:]\s*(-?\d+|latest)\s*)?\)?$", RegexOptions.IgnoreCase);

		/// <summary>
		/// The built-in properties every class has (class, name or title, workflow, state, ...).
		/// </summary>
		public static readonly int[] DefaultClassPropertyDefs = new[]
		{
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle,
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow,
			(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState,
		};

		/// <summary>
		/// "type-id-version".
		/// </summary>
		public static string ObjVerString(this ObjVer objVer)
		{
			if (objVer == null)
				return string.Empty;
			return string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", objVer.Type, objVer.ID, objVer.Version);
		}

		/// <summary>
		/// "type-id".
		/// </summary>
		public static string ObjIDString(this ObjID objID)
		{
			if (objID == null)
				return string.Empty;
			return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", objID.Type, objID.ID);
		}

		public static bool IsObjVerString(string text)
		{
			return TryParseObjVerString(text, out _);
		}

		/// <summary>
		/// Parses "type-id-version" (also in parentheses, separated by ",", ":"; version "latest" or left out: -1).
		/// </summary>
		public static bool TryParseObjVerString(string text, out ObjVer objVer)
		{
			objVer = null;
			if (string.IsNullOrWhiteSpace(text))
				return false;
			var match = ObjVerPattern.Match(text.Trim());
			if (!match.Success)
				return false;
			int version = -1;
			if (match.Groups[3].Success && !string.Equals(match.Groups[3].Value, "latest", StringComparison.OrdinalIgnoreCase))
				version = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
			objVer = new ObjVer();
			objVer.SetIDs(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), version);
			return true;
		}

		public static ObjVer ParseObjVerString(string text)
		{
			if (!TryParseObjVerString(text, out ObjVer objVer))
				throw new FormatException("Invalid object version string \"" + text + "\".");
			return objVer;
		}

		public static ObjID ParseObjIDString(this string text)
		{
			var objVer = ParseObjVerString(text);
			var objID = new ObjID();
			objID.SetIDs(objVer.Type, objVer.ID);
			return objID;
		}

		/// <summary>
		/// True for the licence states that let the application run.
		/// </summary>
		public static bool IsValidLicenseStatus(MFApplicationLicenseStatus status)
		{
			return status == MFApplicationLicenseStatus.MFLicenseValidContent
				|| status == MFApplicationLicenseStatus.MFLicenseValidNoContent
				|| status == MFApplicationLicenseStatus.MFLicensePendingExpiration;
		}

		/// <summary>
		/// True if the exception (or an inner one) says that something was not found.
		/// </summary>
		public static bool IsCyviRelNotFoundError(this Exception exception)
		{
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e is System.Collections.Generic.KeyNotFoundException || e is System.IO.FileNotFoundException)
					return true;
				if (e.Message != null && e.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True if the exception (or an inner one) says that something exists already.
		/// </summary>
		public static bool IsCyviRelAlreadyExistsError(this Exception exception)
		{
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e.Message != null && e.Message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		public static bool IsValidEmail(string address)
		{
			if (string.IsNullOrWhiteSpace(address))
				return false;
			try
			{
				var parsed = new System.Net.Mail.MailAddress(address.Trim());
				return parsed.Address == address.Trim();
			}
			catch (FormatException)
			{
				return false;
			}
		}

		public static bool IsValidGuid(string text)
		{
			return !string.IsNullOrWhiteSpace(text) && Guid.TryParse(text.Trim(), out _);
		}

		/// <summary>
		/// Adds (or with a negative count subtracts) working days, skipping Saturdays and Sundays.
		/// </summary>
		public static DateTime AddWeekDays(DateTime date, int days)
		{
			int step = days < 0 ? -1 : 1;
			int left = Math.Abs(days);
			var result = date;
			while (left > 0)
			{
				result = result.AddDays(step);
				if (result.DayOfWeek != DayOfWeek.Saturday && result.DayOfWeek != DayOfWeek.Sunday)
					left--;
			}
			return result;
		}

		/// <summary>
		/// The vault view to use inside the application (the given vault itself in the in-memory server).
		/// </summary>
		public static Vault ConvertToLocalVault(Vault vault, bool permanent)
		{
			return vault;
		}

		/// <summary>
		/// The state (with its workflow's definition) of the given ID.
		/// </summary>
		public static StateAdmin GetStateAdmin(Vault vault, int stateId)
		{
			foreach (WorkflowAdmin workflow in vault.WorkflowOperations.GetWorkflowsAdmin())
			{
				foreach (StateAdmin state in workflow.States)
				{
					if (state.ID == stateId)
						return state;
				}
			}
			return null;
		}

		/// <summary>
		/// The first state of a workflow (its initial state if defined, otherwise the first one), or -1.
		/// </summary>
		public static int GetFirstWorkflowState(Vault vault, int workflowId)
		{
			var workflow = vault.WorkflowOperations.GetWorkflowAdmin(workflowId);
			if (workflow.States.Count == 0)
				return -1;
			return workflow.States.Cast<StateAdmin>().First().ID;
		}

		/// <summary>
		/// The value that entering the state sets to the property, or null.
		/// </summary>
		public static TypedValue GetStateActionSetPropertyValue(this StateAdmin stateAdmin, int propertyDef)
		{
			if (stateAdmin == null || stateAdmin.ActionSetProperties == null)
				return null;
			int index = stateAdmin.ActionSetProperties.IndexOf(propertyDef);
			return index < 1 ? null : stateAdmin.ActionSetProperties[index].TypedValue;
		}
	}
}
