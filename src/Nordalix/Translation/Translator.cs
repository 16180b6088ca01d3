/*
 * Merges the text of an embedded JSON resource, keyed first by language and then by text key, into
 * one table in which more specific languages override English. GetString reads that table and
 * falls back to the key.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Nordalix.Translation
{
	/// <summary>
	/// Reads the UI text of a locale (f.ex. "en-us", then "en") from the strings resource, falling back to English.
	/// </summary>
	public class Translator : ITranslator
	{
		private const string FallbackLanguage = "en";
		private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

		public Translator(string locale)
		{
			Dictionary<string, Dictionary<string, string>> languages;
			using (var stream = typeof(Translator).Assembly.GetManifestResourceStream("Nordalix.Translation.Strings.json"))
			using (var reader = new StreamReader(stream))
			{
				languages = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
			}

			locale = (locale ?? "").Trim().ToLowerInvariant();
			// For " EN-US" this visits "en", "en", "en-us", and later entries overwrite earlier
			// ones. A null or blank locale visits "en", "", "". Languages absent from the resource
			// are skipped.
			foreach (var language in new[] { FallbackLanguage, locale.Split('-')[0], locale })
			{
				if (languages.TryGetValue(language, out var strings))
				{
					foreach (var entry in strings)
					{
						_strings[entry.Key] = entry.Value;
					}
				}
			}
		}

		public string GetString(string key)
		{
			return key != null && _strings.TryGetValue(key, out var text) ? text : key;
		}
	}
}
