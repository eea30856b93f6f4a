/*
 * Maps text keys to localized strings loaded from XML string tables, one table per language name,
 * and formats them with the current culture. A lookup picks the table for the culture's two-letter
 * language, else English, and returns the key itself when the chosen table lacks the key. Setting
 * Culture raises CultureChanged but reloads no table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Localization
{
	public interface ILocalizer
	{
		event Action<ILocalizer, CultureInfo> CultureChanged;
		CultureInfo Culture { get; set; }
		void LoadStringTable(string name, Stream xml);
		string GetText(string key, params object[] args);
	}

	/// <summary>
	/// String tables are named by language ("en") and hold &lt;string key="..."&gt;text&lt;/string&gt;
	/// entries. Texts come from the table of the current culture's language, else English.
	/// </summary>
	public class Localizer : ILocalizer
	{
		public static ILocalizer Instance { get; } = new Localizer();

		private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
		private CultureInfo _culture = CultureInfo.CurrentUICulture;

		public event Action<ILocalizer, CultureInfo> CultureChanged;

		public CultureInfo Culture
		{
			get { return _culture; }
			set
			{
				_culture = value;
				CultureChanged?.Invoke(this, value);
			}
		}

		public void LoadStringTable(string name, Stream xml)
		{
			// Loading a name again replaces its whole table; two entries with the same key make
			// ToDictionary throw.
			_tables[name] = XDocument.Load(xml).Root.Elements("string").ToDictionary(element => (string)element.Attribute("key"), element => element.Value);
		}

		public string GetText(string key, params object[] args)
		{
			// If a "fr" table exists but lacks the key, the key is returned and English is not
			// consulted.
			if ((_tables.TryGetValue(_culture.TwoLetterISOLanguageName, out var table) || _tables.TryGetValue("en", out table)) && table.TryGetValue(key, out var text))
			{
				return string.Format(_culture, text, args);
			}
			return key;
		}
	}
}
