using System.IO;

namespace BadgeMakerDesign
{
	public enum DesignConverterType
	{
		Archive,
		BadgeCreator,
		CardStudio,
		IDPro7
	}

	/// <summary>
	/// Turns a design file into a design of the store under the given name.
	/// </summary>
	public interface IDesignConverter
	{
		ICardDesignProject Import(string filePath, string name, ICardDesignProjectStore store);
	}

	public static class DesignConverter
	{
		public static IDesignConverter For(DesignConverterType converterType)
		{
			switch (converterType)
			{
				case DesignConverterType.BadgeCreator:
					return new BadgeCreatorDesignConverter();
				case DesignConverterType.CardStudio:
					return new CardStudioDesignConverter();
				case DesignConverterType.IDPro7:
					return new IDPro7DesignConverter();
				default:
					return new ArchiveDesignConverter();
			}
		}
	}

	/// <summary>
	/// Reads the archives that the store's PackCardDesign writes.
	/// </summary>
	internal class ArchiveDesignConverter : IDesignConverter
	{
		public ICardDesignProject Import(string filePath, string name, ICardDesignProjectStore store)
		{
			using (var stream = File.OpenRead(filePath))
			{
				return store.ImportCardDesign(name, stream);
			}
		}
	}
}
