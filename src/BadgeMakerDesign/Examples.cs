using System.IO;

namespace BadgeMakerDesign
{
	/// <summary>
	/// Copies the installed examples (baseFolder\Examples\Projects and \Designs) to the user's
	/// folders, leaving every file the user already has. A missing source throws.
	/// </summary>
	public static class Examples
	{
		public static void CopyExampleProjects(string baseFolder, string target)
		{
			Copy(Path.Combine(baseFolder, "Examples", "Projects"), target);
		}

		public static void CopyExampleDesigns(string baseFolder, string target)
		{
			Copy(Path.Combine(baseFolder, "Examples", "Designs"), target);
		}

		private static void Copy(string source, string target)
		{
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				var destination = Path.Combine(target, file.Substring(source.Length + 1));
				if (!File.Exists(destination))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(destination));
					File.Copy(file, destination);
				}
			}
		}
	}
}
