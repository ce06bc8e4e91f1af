using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CyviRel.ComplianceKit.Resources;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class ResourcesTests
	{
		/// <summary>
		/// Only public static string properties are collected, once for both tests.
		/// </summary>
		private static readonly PropertyInfo[] Texts = typeof(TextResources)
			.GetProperties(BindingFlags.Public | BindingFlags.Static)
			.Where(p => p.PropertyType == typeof(string))
			.ToArray();

		[Fact]
		public void EveryTextResourceHasText()
		{
			var empty = Texts.Where(p => string.IsNullOrWhiteSpace((string)p.GetValue(null))).Select(p => p.Name).ToList();
			// Without this check, a filter that matched nothing would let both tests pass with
			// nothing checked.
			Assert.NotEmpty(Texts);
			Assert.Empty(empty);
		}

		[Fact]
		public void EveryPlaceholderTextFormats()
		{
			var bad = Texts.Where(p => !Formats((string)p.GetValue(null) ?? "")).Select(p => p.Name).ToList();
			Assert.Empty(bad);
		}

		/// <summary>
		/// Formats the text with one argument per placeholder index and checks that each argument
		/// shows up; a malformed brace makes string.Format throw.
		/// </summary>
		private static bool Formats(string text)
		{
			// Text with no braces at all is accepted without calling string.Format.
			if (text.IndexOf('{') < 0 && text.IndexOf('}') < 0)
				return true;
			var indexes = Regex.Matches(text, @"\{(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
			// One argument is made per index up to the highest one, so "{0} of {2}" gets <arg0>,
			// <arg1> and <arg2>. The unused <arg1> then fails the check.
			var args = Enumerable.Range(0, indexes.Count == 0 ? 0 : indexes.Max() + 1).Select(i => "<arg" + i + ">").ToArray();
			try
			{
				var formatted = string.Format(text, args);
				return args.All(formatted.Contains);
			}
			catch (System.FormatException)
			{
				return false;
			}
		}
	}
}
