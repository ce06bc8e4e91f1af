using System;
using System.Linq;
using System.Text;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// Compact code providing a word wrap functionality. 
	/// </summary>
	static class WordWrapHelper
	{
		/// <summary>
		/// Wraps each line of text to at most width characters, breaking at whitespace where
		/// possible; a width below 1 returns the text unchanged.
		/// </summary>
		public static string WordWrap(string text, int width)
		{
			int pos, next;
			StringBuilder sb = new StringBuilder();

			// Lucidity check
			if (width < 1)
				return text;

			// Parse each line of text
			for (pos = 0; pos < text.Length; pos = next)
			{
				// Find end of line
				int eol = text.IndexOf(Environment.NewLine, pos);

				// The last line has no trailing newline, so it ends at the text end and the loop
				// stops there.
				if (eol == -1)
					next = eol = text.Length;
				else
					next = eol + Environment.NewLine.Length;

				// Copy this line of text, breaking into smaller lines as needed
				if (eol > pos)
				{
					do
					{
						int len = eol - pos;

						if (len > width)
							len = BreakLine(text, pos, width);

						sb.Append(text, pos, len);
						// No newline is appended after the final chunk of the whole text, so the
						// output gains no trailing line break.
						if (pos + len < text.Length) sb.Append(Environment.NewLine);

						// Trim whitespace following break
						pos += len;

						// Whitespace at a break point is dropped so wrapped lines do not start
						// with spaces.
						while (pos < eol && Char.IsWhiteSpace(text[pos]))
							pos++;
					} while (eol > pos);
				}
				else
				{
					sb.Append(Environment.NewLine); // Empty line
				}
			}

			return sb.ToString();
		}

		private static int BreakLine(string text, int pos, int max)
		{
			// Find last whitespace in line
			int i = max;

			// Starts at index max, one past the allowed length, so a space right after a
			// full-width word still counts as a break point. Example: width 5, "hello world"
			// breaks after "hello".
			while (i >= 0 && !Char.IsWhiteSpace(text[pos + i]))
				i--;

			// If no whitespace found, break at maximum length
			if (i < 0)
				return max;

			// Find start of whitespace
			while (i >= 0 && Char.IsWhiteSpace(text[pos + i]))
				i--;

			// Return length of text before whitespace
			return i + 1;
		}
	}
}
