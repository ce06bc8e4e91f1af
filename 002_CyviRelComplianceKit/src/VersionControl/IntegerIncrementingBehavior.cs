/*
 * Treats version level values as non-negative integers held as strings. It checks values, produces
 * the next value and orders two values by number. The constructor sets the initial value to "0".
 * IsValidValue is the only method that catches parse errors; IncrementValue and Compare call
 * Convert.ToInt32 directly, so a FormatException or OverflowException there reaches the caller.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.ComplianceKit.VersionControl
{
    /// <summary>
    /// Defines an increment behavior based on an integer value.
    /// </summary>
    [Serializable]
    [DataContract]
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
    public class IntegerIncrementingBehavior : VersionIncrementingBehavior
    {
        [DataMember(Order = 1)]
        public override string InitialValue { get; set; }

        public IntegerIncrementingBehavior()
        {
            InitialValue = "0";
        }

        /// <summary>
        /// Accepts only text that Convert.ToInt32 parses to zero or more. For example, "7" passes,
        /// "-1" fails the sign check, and "abc" or "3000000000" fail through the caught exceptions.
        /// </summary>
        public override bool IsValidValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            try
            {
                Int32 numval = System.Convert.ToInt32(value);
                return numval >= 0;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses, adds one and formats again, so "41" becomes "42".
        /// </summary>
        public override string IncrementValue(string currentValue)
        {
            return (System.Convert.ToInt32(currentValue) + 1).ToString();
        }

        /// <summary>
        /// Compares by number, so "10" orders after "9", which an ordinal string comparison would
        /// not do.
        /// </summary>
        public override int Compare(string valueA, string valueB)
        {
            return (System.Convert.ToInt32(valueA)).CompareTo(System.Convert.ToInt32(valueB));
        }
    }
}
