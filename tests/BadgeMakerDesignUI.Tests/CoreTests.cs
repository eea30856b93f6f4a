/*
 * Tests shared pieces of the program: dependency tracking and commands in ViewModelBase, the
 * encryption key view model, string table lookup, settings persistence and the copying of example
 * designs. NewTempFolder and LoadEnglishStringTable are helpers open to other tests in the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BadgeMakerDesign;
using BadgeMakerDesignUI.Windows;
using Localization;
using Logging;
using MVVM;
using Xunit;

namespace BadgeMakerDesignUI.Tests
{
	public class CoreTests
	{
		internal static string NewTempFolder()
		{
			// A GUID name keeps tests apart; the folder is not deleted afterwards.
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			return folder;
		}

		internal static void LoadEnglishStringTable()
		{
			var assembly = typeof(Localizer).Assembly;
			// The English table is embedded in the same assembly as Localizer.
			using (var stream = assembly.GetManifestResourceStream("BadgeMakerDesignUI.Branding.Default.Languages.translation en.xml"))
			{
				Localizer.Instance.LoadStringTable("en", stream);
			}
		}

		/// <summary>
		/// Name feeds HasName, which feeds both Greeting and the Clear command's predicate, so one
		/// change to Name should reach all three.
		/// </summary>
		private class DependentViewModel : ViewModelBase
		{
			public string Name { get; set; }

			[DependsOnProperty(nameof(Name))]
			public bool HasName => !string.IsNullOrEmpty(Name);

			[DependsOnProperty(nameof(HasName))]
			public string Greeting => "Hello " + Name;

			[Command]
			public void ClearCommand()
			{
				Name = null;
			}

			[CommandPredicate]
			[DependsOnProperty(nameof(HasName))]
			public bool CanClearCommand()
			{
				return HasName;
			}

			public void SetName(string name)
			{
				Name = name;
				RaisePropertyChanged(nameof(Name));
			}
		}

		[Fact]
		public void DependentPropertiesAndCommandsFollowTransitively()
		{
			var viewModel = new DependentViewModel();
			var raised = new List<string>();
			viewModel.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
			// The indexer returns the command built for a method marked Command.
			var command = viewModel["ClearCommand"];
			var canExecuteChanged = 0;
			command.CanExecuteChanged += (sender, e) => canExecuteChanged++;

			Assert.False(command.CanExecute(null));
			viewModel.SetName("Ann");

			// Dependents are raised in order and transitively, and the predicate's dependence on
			// HasName makes CanExecuteChanged fire exactly once.
			Assert.Equal(new[] { "Name", "HasName", "Greeting" }, raised);
			Assert.Equal(1, canExecuteChanged);
			Assert.True(command.CanExecute(null));
			command.Execute(null);
			Assert.Null(viewModel.Name);
			// A method without the Command attribute has no command and is refused.
			Assert.Throws<ArgumentException>(() => viewModel["SetName"]);
		}

		[Fact]
		public void EncryptionKeyIsGeneratedThroughItsCommandAndReadAsHex()
		{
			var viewModel = new EncryptionKeyViewModel(1);
			viewModel["GenerateKeyCommand"].Execute(null);

			// A generated key is 32 upper-case hex digits, that is 16 bytes.
			Assert.Matches("^[0-9A-F]{32}$", viewModel.EncryptionKey);
			Assert.Equal(16, viewModel.GetKeyByteArray().Length);
			Assert.Equal(Enum.GetValues(typeof(EncryptionType)).Length, viewModel.AvailableEncryptionTypes.Length);

			viewModel.EncryptionKey = "0A1B";
			Assert.Equal(new byte[] { 0x0A, 0x1B }, viewModel.GetKeyByteArray());
			viewModel.EncryptionKey = "ABC";
			// With an odd digit count the last digit becomes a byte of its own: ABC gives AB and
			// 0C.
			Assert.Equal(new byte[] { 0xAB, 0x0C }, viewModel.GetKeyByteArray());
			viewModel.EncryptionKey = "";
			Assert.Empty(viewModel.GetKeyByteArray());
			viewModel.EncryptionKey = "ZZ";
			// Non-hex digits throw rather than being skipped.
			Assert.Throws<FormatException>(() => viewModel.GetKeyByteArray());
		}

		[Fact]
		public void TextsComeFromTheStringTableWithTheirArguments()
		{
			LoadEnglishStringTable();

			Assert.Contains("Printer 7", Localizer.Instance.GetText("Menu.QuickPrintCardMenuHeader(printerName)", "Printer 7"));
			// An unknown key comes back unchanged instead of failing.
			Assert.Equal("No.Such.Key", Localizer.Instance.GetText("No.Such.Key"));
			Assert.Contains(typeof(Localizer).Assembly.GetName().Version.ToString(), new AboutWindowViewModel().ApplicationVersion);
		}

		[Fact]
		public void SettingsAreSavedLoadedAndNotified()
		{
			var path = Path.Combine(NewTempFolder(), "settings.xml");
			var settings = new Settings(path);
			var raised = new List<string>();
			settings.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

			settings.ProjectsFolder = "designs";
			settings.IsCardDesignPanelVisible = false;
			settings.UILanguage = new CultureInfo("de");
			settings.StartupMessageTimestamp = new DateTime(2026, 1, 2, 3, 4, 5);
			settings.LicenseProxySettings = new Licensing.ProxySettings { Address = "http://localhost:8080" };
			settings.Save();
			// A new Settings on the same path shows that the values came from the file.
			var loaded = new Settings(path);
			loaded.Load(Logger.GetLogger("tests"));

			Assert.Contains("ProjectsFolder", raised);
			Assert.Equal("designs", loaded.ProjectsFolder);
			Assert.False(loaded.IsCardDesignPanelVisible);
			// Settings that were never set keep their defaults: this panel stays visible and no
			// printer is remembered.
			Assert.True(loaded.IsElementPropertiesPanelVisible);
			Assert.Equal("de", loaded.UILanguage.Name);
			Assert.Equal(settings.StartupMessageTimestamp, loaded.StartupMessageTimestamp);
			Assert.Equal("http://localhost:8080", loaded.LicenseProxySettings.Address);
			Assert.Null(loaded.LastUsedPrinterName);
		}

		[Fact]
		public void ExamplesAreCopiedWithoutOverwritingTheUsersFiles()
		{
			var installed = NewTempFolder();
			var target = NewTempFolder();
			Directory.CreateDirectory(Path.Combine(installed, "Examples", "Designs", "Badge"));
			File.WriteAllText(Path.Combine(installed, "Examples", "Designs", "Badge", "design.xml"), "example");
			File.WriteAllText(Path.Combine(installed, "Examples", "Designs", "mine.xml"), "example");
			File.WriteAllText(Path.Combine(target, "mine.xml"), "user");

			// Subfolders are copied too, but files already in the target are kept.
			Examples.CopyExampleDesigns(installed, target);

			Assert.Equal("example", File.ReadAllText(Path.Combine(target, "Badge", "design.xml")));
			Assert.Equal("user", File.ReadAllText(Path.Combine(target, "mine.xml")));
			// CopyExampleProjects throws when the installed folder holds only example designs.
			Assert.Throws<DirectoryNotFoundException>(() => Examples.CopyExampleProjects(installed, target));
		}
	}
}
