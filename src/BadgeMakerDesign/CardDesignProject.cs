using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Design;
using Logging;

namespace BadgeMakerDesign
{
	public interface ICardDesignProject
	{
		CardDesignState CardDesignState { get; }
		string Name { get; }

		/// <summary>
		/// Raised when the design is changed, so it has unsaved changes.
		/// </summary>
		event Action Changed;

		IEnumerable<string> GetAllAvailableFontFamilyNames();
		IEnumerable<string> GetReferencedFontFamilyNames();
		void ReplaceFontReferences(string fromFontFamilyName, string toFontFamilyName);
	}

	internal class CardDesignProject : ICardDesignProject
	{
		private readonly string _fontsCacheFolder;
		private readonly ILogger _logger;

		public CardDesignProject(string name, CardDesignState cardDesignState, string fontsCacheFolder, ILogger logger)
		{
			this.Name = name;
			this.CardDesignState = cardDesignState;
			_fontsCacheFolder = fontsCacheFolder;
			_logger = logger;
		}

		public event Action Changed;
		public CardDesignState CardDesignState { get; }
		// Set by the store when the design is saved under another name.
		public string Name { get; internal set; }

		private IEnumerable<TextElementState> TextElements => this.CardDesignState.GetElements().OfType<TextElementState>();

		/// <summary>
		/// The installed font families and those of the font files in the fonts cache folder. A font
		/// collection that cannot be read (GDI+ missing, as under Mono, or a bad file) adds none.
		/// </summary>
		public IEnumerable<string> GetAllAvailableFontFamilyNames()
		{
			var names = new List<string>();
			try
			{
				using (var installedFonts = new InstalledFontCollection())
				{
					names.AddRange(installedFonts.Families.Select(family => family.Name));
				}
			}
			catch (Exception ex)
			{
				_logger.Warning("Failed to read the installed fonts:", ex);
			}
			var fontFiles = Directory.Exists(_fontsCacheFolder) ? Directory.GetFiles(_fontsCacheFolder) : new string[0];
			foreach (var fontFile in fontFiles.Where(file => new[] { ".ttf", ".otf" }.Contains(Path.GetExtension(file).ToLowerInvariant())))
			{
				try
				{
					using (var cachedFonts = new PrivateFontCollection())
					{
						cachedFonts.AddFontFile(fontFile);
						names.AddRange(cachedFonts.Families.Select(family => family.Name));
					}
				}
				catch (Exception ex)
				{
					_logger.Warning($"Failed to read the font file '{fontFile}':", ex);
				}
			}
			return names;
		}

		public IEnumerable<string> GetReferencedFontFamilyNames()
		{
			return this.TextElements.Select(element => element.FontFamilyName).Where(name => name != null).Distinct().ToArray();
		}

		public void ReplaceFontReferences(string fromFontFamilyName, string toFontFamilyName)
		{
			var elements = this.TextElements.Where(element => element.FontFamilyName == fromFontFamilyName).ToArray();
			foreach (var element in elements)
			{
				element.FontFamilyName = toFontFamilyName;
			}
			if (elements.Any())
			{
				Changed?.Invoke();
			}
		}
	}
}
