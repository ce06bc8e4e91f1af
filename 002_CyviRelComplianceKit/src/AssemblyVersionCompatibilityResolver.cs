using System;
using System.Reflection;

namespace CyviRel.ComplianceKit
{
	/// <summary>
	/// The versions must match exactly; a newer or older build is treated as incompatible.
	/// </summary>
	public static class AssemblyVersionCompatibilityResolver
	{
		/// <summary>
		/// Compares the assembly version with the version of this assembly.
		/// </summary>
		/// <param name="other">The assembly name to compare.</param>
		/// <returns>True if the versions are equal.</returns>
		public static bool IsAssemblyVersionCompatible(AssemblyName other)
		{
			// Version.CompareTo returns zero only when major, minor, build and revision are all
			// equal.
			if (typeof(AssemblyVersionCompatibilityResolver).Assembly.GetName().Version.CompareTo(other.Version) == 0)
			{
				return true;
			}

			return false;
		}
	}
}
