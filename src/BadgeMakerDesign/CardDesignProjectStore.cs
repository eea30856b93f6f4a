/*
 * Stores card designs on disk, one folder per design name under the projects folder, each folder
 * holding an XML-serialized CardDesignState. Refusals are reported as ProjectStoreException with a
 * ProjectStoreError. Every public operation that takes a name first turns it into a folder through
 * GetFolder, so an invalid name is refused before any file is touched; creating, saving as and
 * importing also go through GetNewFolder, which refuses a name whose folder already exists. Read
 * and Write share one static XmlSerializer, and the projects returned carry the fonts cache folder
 * and logger for their font lookups. A packed design is a zip of the folder's files, which
 * ImportCardDesign reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Design;
using Localization;
using Logging;

namespace BadgeMakerDesign
{
	public enum ProjectStoreError
	{
		NotFound,
		AlreadyExists,
		InvalidName,
		Corrupt
	}

	public class ProjectStoreException : Exception
	{
		/// <summary>
		/// The message is only the error's name, such as "NotFound"; the text for a dialog is
		/// looked up separately in GetDialogText.
		/// </summary>
		public ProjectStoreException(ProjectStoreError error, Exception innerException = null)
			: base(error.ToString(), innerException)
		{
			this.Error = error;
		}

		public ProjectStoreError Error { get; }

		/// <summary>
		/// The text a dialog shows for a failure: a store refusal by its error, anything else by its
		/// own message.
		/// </summary>
		public static string GetDialogText(Exception exception)
		{
			// For a Corrupt error the key is
			// SaveCardDesign.SaveFailedMessage.ProjectStoreError.Corrupt, so every enum member
			// needs a matching localized text.
			return exception is ProjectStoreException storeException
				? Localizer.Instance.GetText($"SaveCardDesign.SaveFailedMessage.ProjectStoreError.{storeException.Error}")
				: exception.Message;
		}
	}

	public interface ICardDesignProjectStore
	{
		IEnumerable<string> GetCardDesignNames();
		ICardDesignProject CreateCardDesign(string name, CardDesignState cardDesignState);
		ICardDesignProject OpenCardDesign(string name);
		void SaveCardDesign(ICardDesignProject project);
		void SaveCardDesignAs(ICardDesignProject project, string newName);
		Stream PackCardDesign(string name);
		ICardDesignProject ImportCardDesign(string name, Stream archive);
	}

	/// <summary>
	/// Keeps each design in a folder of its own name under the projects folder, as design.xml.
	/// </summary>
	public class LocalCardDesignProjectStore : ICardDesignProjectStore
	{
		private const string DesignFileName = "design.xml";
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CardDesignState));
		private readonly string _projectsFolder;
		private readonly string _fontsCacheFolder;
		private readonly ILogger _logger;

		public LocalCardDesignProjectStore(string projectsFolder, string fontsCacheFolder, ILogger logger)
		{
			_projectsFolder = projectsFolder;
			_fontsCacheFolder = fontsCacheFolder;
			_logger = logger;
		}

		public IEnumerable<string> GetCardDesignNames()
		{
			if (!Directory.Exists(_projectsFolder))
			{
				return new string[0];
			}
			// Only subfolders that hold design.xml count as designs; the names are the folder
			// names, sorted with the default string comparison.
			return Directory.GetDirectories(_projectsFolder).Where(folder => File.Exists(Path.Combine(folder, DesignFileName))).Select(Path.GetFileName).OrderBy(name => name).ToArray();
		}

		public ICardDesignProject CreateCardDesign(string name, CardDesignState cardDesignState)
		{
			// GetNewFolder validates the name and refuses an existing folder before Write creates
			// it.
			Write(GetNewFolder(name), cardDesignState);
			return new CardDesignProject(name, cardDesignState, _fontsCacheFolder, _logger);
		}

		public ICardDesignProject OpenCardDesign(string name)
		{
			var path = Path.Combine(GetFolder(name), DesignFileName);
			if (!File.Exists(path))
			{
				throw new ProjectStoreException(ProjectStoreError.NotFound);
			}
			using (var stream = File.OpenRead(path))
			{
				return new CardDesignProject(name, Read(stream), _fontsCacheFolder, _logger);
			}
		}

		public void SaveCardDesign(ICardDesignProject project)
		{
			// Writes into the folder of the current name, creating the folder when absent and
			// overwriting design.xml.
			Write(GetFolder(project.Name), project.CardDesignState);
		}

		public void SaveCardDesignAs(ICardDesignProject project, string newName)
		{
			// The name changes only after the write succeeds; because of the cast, a project of
			// any other ICardDesignProject type throws InvalidCastException here, after the new
			// folder is already written.
			Write(GetNewFolder(newName), project.CardDesignState);
			((CardDesignProject)project).Name = newName;
		}

		public Stream PackCardDesign(string name)
		{
			var folder = GetFolder(name);
			if (!Directory.Exists(folder))
			{
				throw new ProjectStoreException(ProjectStoreError.NotFound);
			}
			var stream = new MemoryStream();
			// leaveOpen is true so that disposing the archive writes the zip's central directory
			// into the memory stream without closing it.
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				// Only the folder's top-level files are packed, each as an entry named by its file
				// name.
				foreach (var file in Directory.GetFiles(folder))
				{
					using (var entryStream = archive.CreateEntry(Path.GetFileName(file)).Open())
					using (var fileStream = File.OpenRead(file))
					{
						fileStream.CopyTo(entryStream);
					}
				}
			}
			// Rewound so the caller, who owns the stream, reads the archive from its start.
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// Reads the design from an archive made by PackCardDesign before anything is written, so
		/// a refused archive leaves no folder behind.
		/// </summary>
		public ICardDesignProject ImportCardDesign(string name, Stream archive)
		{
			// Called only for its checks: an invalid or taken name throws before the archive is
			// read.
			GetNewFolder(name);
			CardDesignState cardDesignState;
			try
			{
				// Without leaveOpen, disposing the ZipArchive also disposes the caller's stream.
				using (var zipArchive = new ZipArchive(archive, ZipArchiveMode.Read))
				{
					var entry = zipArchive.GetEntry(DesignFileName) ?? throw new ProjectStoreException(ProjectStoreError.Corrupt);
					using (var stream = entry.Open())
					{
						cardDesignState = Read(stream);
					}
				}
			}
			catch (InvalidDataException ex)
			{
				// A stream that is not a readable zip is reported as Corrupt, as are a missing
				// design.xml and XML the serializer rejects.
				throw new ProjectStoreException(ProjectStoreError.Corrupt, ex);
			}
			// Checks the name again and writes only design.xml, so the other packed files are not
			// restored and only a fully read archive creates a folder.
			return CreateCardDesign(name, cardDesignState);
		}

		/// <summary>
		/// A name is a folder name: not blank, no characters a file name cannot hold, and no leading
		/// or trailing spaces or trailing dot (Windows drops them, which also rules out "." and "..").
		/// </summary>
		private string GetFolder(string name)
		{
			// For example, "Staff" passes, while " Staff", "Staff." and "a/b" are refused; the
			// last fails because '/' is an invalid file name character.
			if (string.IsNullOrWhiteSpace(name) || name.Trim() != name || name.EndsWith(".") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new ProjectStoreException(ProjectStoreError.InvalidName);
			}
			return Path.Combine(_projectsFolder, name);
		}

		private string GetNewFolder(string name)
		{
			var folder = GetFolder(name);
			if (Directory.Exists(folder))
			{
				throw new ProjectStoreException(ProjectStoreError.AlreadyExists);
			}
			return folder;
		}

		private static CardDesignState Read(Stream stream)
		{
			try
			{
				// XmlSerializer reports malformed or mismatched XML as InvalidOperationException,
				// which becomes Corrupt with the original as the inner exception.
				return (CardDesignState)Serializer.Deserialize(stream);
			}
			catch (InvalidOperationException ex)
			{
				throw new ProjectStoreException(ProjectStoreError.Corrupt, ex);
			}
		}

		private static void Write(string folder, CardDesignState cardDesignState)
		{
			// Creating an existing folder does nothing, so Write serves both new and saved
			// designs; File.Create truncates any earlier design.xml.
			Directory.CreateDirectory(folder);
			using (var stream = File.Create(Path.Combine(folder, DesignFileName)))
			{
				Serializer.Serialize(stream, cardDesignState);
			}
		}
	}
}
