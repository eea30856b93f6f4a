/*
 * Tests the local card design store in a fresh temporary folder for each test, with designs and
 * fonts in subfolders. The tests cover saving and reopening, Save As, packing and importing as an
 * archive, refusals with their store errors, and font replacement marking a design as changed.
 * Designs are compared by their XML-serialized state.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BadgeMakerDesign;
using BadgeMakerDesign.EditorState;
using BadgeMakerDesignUI.Views;
using Design;
using Logging;
using Xunit;

namespace BadgeMakerDesignUI.Tests
{
	public class CardDesignProjectStoreTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own folder.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly ILogger _logger = Logger.GetLogger("tests");
		private readonly LocalCardDesignProjectStore _store;

		public CardDesignProjectStoreTests()
		{
			Directory.CreateDirectory(_folder);
			_store = new LocalCardDesignProjectStore(Path.Combine(_folder, "designs"), Path.Combine(_folder, "fonts"), _logger);
		}

		public void Dispose()
		{
			// Recursive, so the designs and fonts the store wrote are removed too.
			Directory.Delete(_folder, true);
		}

		private ICardDesignProject Create(string name, string fontFamilyName = "Arial")
		{
			var state = new CardDesignState { CardDesign = new CardDesign { Width = 85.6, Height = 53.98, MeasurementUnit = "mm" } };
			state.FrontDocument.Layers.Add(new LayerState { Type = LayerType.Content, Elements = { new TextElementState { Text = "Name", FontFamilyName = fontFamilyName } } });
			return _store.CreateCardDesign(name, state);
		}

		private static string Xml(ICardDesignProject project)
		{
			var writer = new StringWriter();
			// Equal strings mean every serialized field of the two states matches.
			new XmlSerializer(typeof(CardDesignState)).Serialize(writer, project.CardDesignState);
			return writer.ToString();
		}

		[Fact]
		public void SavedDesignOpensWithItsContent_AlsoUnderAnotherName()
		{
			var project = Create("A");
			// The overlay layer goes on the back, so the layer check must look past the front.
			project.CardDesignState.BackDocument.Layers.Add(new LayerState { Type = LayerType.Overlay });
			_store.SaveCardDesign(project);
			var opened = _store.OpenCardDesign("A");
			Assert.Equal(Xml(project), Xml(opened));
			Assert.True(new CardDesignProjectViewModel(opened, null, null, _logger).HasOverlayLayerAvailable);

			_store.SaveCardDesignAs(project, "B");
			Assert.Equal("B", project.Name);
			Assert.Equal(Xml(project), Xml(_store.OpenCardDesign("B")));
			// Save As leaves the original design in place beside the new one.
			Assert.Equal(new[] { "A", "B" }, _store.GetCardDesignNames());
		}

		[Fact]
		public void PackedDesignImportsAsArchive_ButNotUnderATakenName()
		{
			var project = Create("A");
			var file = Path.Combine(_folder, "A.zip");
			using (var packed = _store.PackCardDesign("A"))
			using (var output = File.Create(file))
			{
				packed.CopyTo(output);
			}
			var converter = DesignConverter.For(DesignConverterType.Archive);

			// The archive is imported under a new name, not the packed one.
			var imported = converter.Import(file, "C", _store);

			Assert.Equal("C", imported.Name);
			Assert.Equal(Xml(project), Xml(_store.OpenCardDesign("C")));
			// Importing again under a name that is now taken is refused with AlreadyExists.
			Assert.Equal(ProjectStoreError.AlreadyExists, Assert.Throws<ProjectStoreException>(() => converter.Import(file, "C", _store)).Error);
		}

		[Fact]
		public void ANonArchiveFileIsRefusedAsCorrupt()
		{
			Assert.Equal(ProjectStoreError.Corrupt, Assert.Throws<ProjectStoreException>(() => _store.ImportCardDesign("D", new MemoryStream(new byte[] { 1, 2, 3 }))).Error);
			// A refused import leaves no design behind.
			Assert.Empty(_store.GetCardDesignNames());
		}

		[Theory]
		[InlineData("Missing", ProjectStoreError.NotFound)]
		[InlineData(" ", ProjectStoreError.InvalidName)]
		[InlineData("..", ProjectStoreError.InvalidName)]
		[InlineData("a/b", ProjectStoreError.InvalidName)]
		public void OpeningIsRefusedWithTheStoreError(string name, ProjectStoreError error)
		{
			// Blank, parent-folder and path-separator names give InvalidName; a valid but unknown
			// name gives NotFound.
			Assert.Equal(error, Assert.Throws<ProjectStoreException>(() => _store.OpenCardDesign(name)).Error);
		}

		[Fact]
		public void ReplacingAnUnavailableFontLeavesUnsavedChangesUntilSaved()
		{
			var project = Create("A", "No Such Font 3f9c");
			var viewModel = new CardDesignProjectViewModel(project, new EditorStateViewModel(null, _logger), null, _logger);
			// The one referenced font that no available font matches.
			var missing = project.GetReferencedFontFamilyNames().Except(project.GetAllAvailableFontFamilyNames()).Single();

			project.ReplaceFontReferences(missing, "Arial");

			Assert.Equal(new[] { "Arial" }, project.GetReferencedFontFamilyNames());
			Assert.True(viewModel.HasUnsavedChanges);
			viewModel.OnSave();
			Assert.False(viewModel.HasUnsavedChanges);
			viewModel.Dispose();
			project.ReplaceFontReferences("Arial", "Verdana");
			// Once disposed, the view model no longer follows the project's changes.
			Assert.False(viewModel.HasUnsavedChanges);
		}
	}
}
