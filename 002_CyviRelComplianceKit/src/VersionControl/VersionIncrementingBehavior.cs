/*
 * Base type for per-level version incrementors. Factory returns the integer behavior when the
 * initial value parses as an int and the character behavior otherwise; for example, "1" gives
 * integer and "A" gives character.
 */
namespace CyviRel.ComplianceKit.VersionControl
{
	public abstract class VersionIncrementingBehavior : IVersionIncrementingBehavior
	{
		public abstract string InitialValue { get; set; }
		public static VersionIncrementingBehavior Factory (string initialValue)
		{
			int value;
			if (int.TryParse (initialValue, out value))
			{
				return new IntegerIncrementingBehavior { InitialValue = initialValue };
			}
			return new CharacterIncrementingBehavior { InitialValue = initialValue };
		}
		public abstract string IncrementValue (string currentValue);
		public abstract bool IsValidValue (string value);
		public abstract int Compare (string valueA, string valueB);
	}
}
