using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.ComplianceKit.VersionControl
{
    /// <summary>
    /// Version incrementing strategy definition
    /// </summary>
    public interface IVersionIncrementingBehavior
    {
        /// <summary>
        /// Initial version value, before the first increment.
        /// </summary>
        string InitialValue { get; set; }

        /// <summary>
        /// Test if a given string matches the incrementing behavior definition
        /// </summary>
        /// <param name="value">Version string</param>
        bool IsValidValue(string value);

        /// <summary>
        /// Increment a given value once.
        /// </summary>
        /// <param name="currentValue">Current value to be incremented.</param>
        /// <returns>New version value.</returns>
        string IncrementValue(string currentValue);

        /// <summary>
        /// Compare two values by the incrementing behavior
        /// </summary>
        /// <param name="valueA">Version string</param>
        /// <param name="valueB">Version string</param>
        int Compare(string valueA, string valueB);
    }
}
