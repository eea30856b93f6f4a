// Stand-ins for the converters of BadgeCreator, CardStudio and IDPro7 design files: those programs'
// file formats are not known here, so each converter refuses the file it is given.
using System;
using System.IO;
using Localization;

namespace BadgeMakerDesign
{
	internal abstract class UnknownFormatDesignConverter : IDesignConverter
	{
		public ICardDesignProject Import(string filePath, string name, ICardDesignProjectStore store)
		{
			throw new NotSupportedException(Localizer.Instance.GetText("ImportDesign.UnsupportedFormat(fileName)", Path.GetFileName(filePath)));
		}
	}

	internal class BadgeCreatorDesignConverter : UnknownFormatDesignConverter
	{
	}

	internal class CardStudioDesignConverter : UnknownFormatDesignConverter
	{
	}

	internal class IDPro7DesignConverter : UnknownFormatDesignConverter
	{
	}
}
