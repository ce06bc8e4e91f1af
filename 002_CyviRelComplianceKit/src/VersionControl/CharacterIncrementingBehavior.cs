/*
 * Produces and checks alphabetic version labels drawn from a character set (A to Z and starting at
 * "A" by default). Incrementing works like an odometer: each position runs through Values, and
 * when every position has rolled over, the label gains a position. Letter case follows
 * InitialValue, which means an upper-case initial value gives upper-case labels and any other
 * gives lower case. Compare orders labels first by length and then by string comparison.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.VersionControl
{
    [Serializable]
    [DataContract]
    [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cCharacterIncrementingBehavior))]
    public class CharacterIncrementingBehavior : VersionIncrementingBehavior
    {
        public CharacterIncrementingBehavior()
        {
            this.InitialValue = "A";
            this.Values = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        }

        [DataMember(Order = 1)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cCharacterIncrementingBehavior_pInitialValue))]
        public override string InitialValue { get; set; }

        [DataMember(Order = 2)]
        [JsonConfEditor(HelpTextResourceId = nameof(TextResources.VersionControl_cCharacterIncrementingBehavior_pValues))]
        public string Values { get; set; }

        public override bool IsValidValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            // Holds true when InitialValue has no lower-case letters, and every character must
            // then be upper case to be valid.
            var upperCase = InitialValue.ToUpper() == InitialValue;
            if (value == InitialValue)
                return true;
            foreach (var c in value.ToCharArray())
            {
                // Characters are upper-cased before lookup, so the letters in Values are expected
                // in upper case.
                if (!this.Values.Contains(char.ToUpper(c)))
                    return false;
                if (char.IsUpper(c) != upperCase)
                    return false;
            }

            return true;
        }

        public override string IncrementValue(string currentValue)
        {
            var currentUpper = currentValue.ToUpper();
            var found = false;

            // Find the rightmost character that can be incremented, set it to its next value, then reset all characters right of it to the first value.
            for (var i = currentValue.Length - 1; i >= 0; i--)
            {
                var currentCharacter = currentUpper[i];
                // A character missing from Values gives IndexOf -1, so the next index is 0 and the
                // first value replaces it.
                var nextCharacterIndex = Values.IndexOf(currentCharacter) + 1;
                // Example with A to Z: for "AZ", 'Z' gives index 26, which is not below 26, so the
                // loop moves left; 'A' becomes 'B' and the tail resets to "A", giving "BA".
                if (nextCharacterIndex < Values.Length)
                {
                    currentCharacter = Values[nextCharacterIndex];
                    var front = currentValue.Substring(0, i);
                    var back = new string(Values[0], currentValue.Length - i - 1);
                    currentUpper = $"{front}{currentCharacter}{back}";
                    found = true;
                    break;
                }
            }

            // Reached when every position is at the last value ("ZZ" becomes "AAA") or when the
            // input is empty, which becomes "A".
            if (!found)
            {
                // Increment to next digit
                currentUpper = new string(Values[0], currentValue.Length + 1);
            }

            // The final case conversion also normalizes the front part, which was copied with its
            // original case.
            if (InitialValue.ToUpper() == InitialValue)
            {
                return currentUpper.ToUpper();
            }

            return currentUpper.ToLower();
        }

        public override int Compare(string valueA, string valueB)
        {
            // A shorter label always sorts first, so "Z" comes before "AA".
            var result = valueA.Length.CompareTo(valueB.Length);
            if (result == 0)
            {
                return valueA.CompareTo(valueB);
            }

            return result;
        }
    }
}
