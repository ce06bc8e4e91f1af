// Stand-in helper shared by the document library stand-ins (CyviRel.DocUtils and, linked into it,
// CyviRel.MetadataRendition): a PDFsharp font resolver that finds the TrueType fonts installed on the
// machine (the fonts folder, /usr/share/fonts, /usr/local/share/fonts, ~/.fonts, ~/.local/share/fonts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Fonts;

namespace CyviRel.DocUtils
{
	/// <summary>
	/// Resolves a font family to an installed .ttf file by its file name ("Arial" bold to arialbd.ttf,
	/// "DejaVu Sans" bold to DejaVuSans-Bold.ttf). A family that is not installed falls back to an
	/// installed sans-serif, serif or monospaced family of the same kind; a missing style is simulated.
	/// </summary>
	internal sealed class InstalledFontResolver : IFontResolver
	{
		private static readonly object sync = new object();

		private static readonly string[] SansFallbacks = { "DejaVu Sans", "Liberation Sans", "Arial", "FreeSans" };
		private static readonly string[] SerifFallbacks = { "DejaVu Serif", "Liberation Serif", "Times", "FreeSerif" };
		private static readonly string[] MonoFallbacks = { "DejaVu Sans Mono", "Liberation Mono", "Cour", "FreeMono" };

		// Normalised file name (lower case letters and digits) to the file's path.
		private readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);

		/// <summary>
		/// Makes this resolver PDFsharp's font resolver, unless one is set already.
		/// </summary>
		internal static void Install()
		{
			lock (sync)
			{
				if (GlobalFontSettings.FontResolver == null)
				{
					GlobalFontSettings.FontResolver = new InstalledFontResolver();
				}
			}
		}

		private InstalledFontResolver()
		{
			string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			var folders = new[]
			{
				Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
				"/usr/share/fonts",
				"/usr/local/share/fonts",
				Path.Combine(home, ".fonts"),
				Path.Combine(home, ".local", "share", "fonts")
			};
			foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
			{
				foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
				{
					if (!string.Equals(Path.GetExtension(file), ".ttf", StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					string key = Normalize(Path.GetFileNameWithoutExtension(file));
					if (!this.files.ContainsKey(key))
					{
						this.files.Add(key, file);
					}
				}
			}
		}

		public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
		{
			foreach (string family in new[] { familyName }.Concat(Fallbacks(familyName)))
			{
				string baseKey = Normalize(family);
				foreach (string suffix in StyleSuffixes(bold, italic))
				{
					if (this.files.ContainsKey(baseKey + suffix))
					{
						return new FontResolverInfo(baseKey + suffix);
					}
				}
				foreach (string suffix in StyleSuffixes(false, false))
				{
					if (this.files.ContainsKey(baseKey + suffix))
					{
						return new FontResolverInfo(baseKey + suffix, bold, italic);
					}
				}
			}

			// Any installed font rather than none.
			string any = this.files.Keys.OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
			return any == null ? null : new FontResolverInfo(any, bold, italic);
		}

		public byte[] GetFont(string faceName)
		{
			string path;
			return this.files.TryGetValue(faceName, out path) ? File.ReadAllBytes(path) : null;
		}

		private static IEnumerable<string> Fallbacks(string familyName)
		{
			string name = (familyName ?? "").ToLowerInvariant();
			if (name.Contains("mono") || name.Contains("courier") || name.Contains("consol"))
			{
				return MonoFallbacks;
			}
			if (name.Contains("times") || name.Contains("serif") && !name.Contains("sans") || name.Contains("georgia") || name.Contains("garamond"))
			{
				return SerifFallbacks;
			}
			return SansFallbacks;
		}

		private static string[] StyleSuffixes(bool bold, bool italic)
		{
			if (bold && italic)
			{
				return new[] { "bolditalic", "boldoblique", "bi", "z" };
			}
			if (bold)
			{
				return new[] { "bold", "bd", "b" };
			}
			if (italic)
			{
				return new[] { "italic", "oblique", "i", "it" };
			}
			return new[] { "", "regular", "book", "roman" };
		}

		private static string Normalize(string name)
		{
			var result = new StringBuilder();
			foreach (char c in name ?? "")
			{
				if (char.IsLetterOrDigit(c))
				{
					result.Append(char.ToLowerInvariant(c));
				}
			}
			return result.ToString();
		}
	}
}
