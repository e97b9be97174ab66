/*
 * Checks that MainViewModel persists each change by building a second view model over the same
 * data folder and reading the values back. Each test starts in an empty temporary data folder from
 * TestDataFolder; history rows are inserted straight into the database and image files written
 * beside them, since the view model has no method that adds history. The export test moves to a
 * second empty folder mid-way, so the zip alone must restore the data.
 */
using System;
using System.IO;
using System.Linq;
using ClipboardPro.Services;
using ClipboardPro.ViewModels;
using Xunit;

namespace ClipboardPro.Tests
{
    public class MainViewModelTests : TestDataFolder
    {
        /// <summary>
        /// The same path is stored in the history row and later checked for existence.
        /// </summary>
        private static string ImageFile(string name) => Path.Combine(StorageService.ImagesFolder, name);

        private static void AddImage(string name)
        {
            // A fresh data folder may have no images folder yet; only the file's presence matters,
            // not its bytes.
            Directory.CreateDirectory(StorageService.ImagesFolder);
            File.WriteAllText(ImageFile(name), "image");
        }

        [Fact]
        public void SettingsAreSavedAndReadBackByANewViewModel()
        {
            var vm = new MainViewModel();
            vm.Settings.MainWindowHotkey = "CtrlV";
            vm.Settings.ThemeMode = 2;
            vm.Settings.WindowOpacity = 0.6;
            vm.Settings.EnableQuickPasteBar = true;
            vm.SaveSettings();

            // A new view model loads from storage, so matching values prove SaveSettings wrote
            // them.
            var settings = new MainViewModel().Settings;
            Assert.Equal("CtrlV", settings.MainWindowHotkey);
            Assert.Equal(2, settings.ThemeMode);
            Assert.Equal(0.6, settings.WindowOpacity);
            Assert.True(settings.EnableQuickPasteBar);
        }

        [Fact]
        public void ClearAllEmptiesTheHistoryAndItsCounts()
        {
            AddHistoryItem("one", pinned: true);
            AddHistoryItem("two", favorite: true);
            var vm = new MainViewModel();
            // Two rows, one pinned and one favourite, give (2, 1, 1).
            Assert.Equal((2, 1, 1), (vm.TotalCount, vm.PinnedCount, vm.FavoriteCount));

            vm.ClearAll();

            Assert.Equal((0, 0, 0), (vm.TotalCount, vm.PinnedCount, vm.FavoriteCount));
            // A new view model shows the store is empty, not only the in-memory list.
            Assert.Empty(new MainViewModel().AllItems);
        }

        [Fact]
        public void ResetSettingsStoresTheDefaults()
        {
            var vm = new MainViewModel();
            vm.Settings.AlwaysOnTop = true;
            vm.Settings.MaxHistoryDays = 7;
            vm.SaveSettings();

            vm.ResetSettings();

            // Checks both the in-memory object and a reload; the expected defaults are false, 0
            // and 1.0.
            foreach (var settings in new[] { vm.Settings, new MainViewModel().Settings })
            {
                Assert.False(settings.AlwaysOnTop);
                Assert.Equal(0, settings.MaxHistoryDays);
                Assert.Equal(1.0, settings.WindowOpacity);
            }
        }

        [Fact]
        public void ResetTotalAppEmptiesEverythingButKeepsTheTrial()
        {
            // This record, placed ten days in the past, must survive ResetTotalApp; the closing
            // assertion on TrialRemaining tells a kept record from a newly started one.
            RecordTrialStart(DateTime.UtcNow.AddDays(-10));
            AddHistoryItem("text", imagePath: ImageFile("a.png"));
            AddImage("a.png");
            var vm = new MainViewModel();
            vm.AddSnippet(";sig", "Regards", "signature");
            vm.AddCollection("Work", "#3498db", "\uE8EC");
            vm.Settings.ThemeMode = 1;
            vm.SaveSettings();

            vm.ResetTotalApp();

            var fresh = new MainViewModel();
            Assert.Empty(fresh.AllItems);
            Assert.Empty(fresh.Snippets);
            Assert.Empty(fresh.Collections);
            // The old view model's own list is empty too, because ResetTotalApp reloads it.
            Assert.Empty(vm.Snippets);
            Assert.Equal(0, fresh.Settings.ThemeMode);
            Assert.False(File.Exists(ImageFile("a.png")));
            var status = new LicenseService().GetLicenseStatus();
            Assert.True(status.TrialRemaining < TimeSpan.FromDays(5), "the trial must not start again");
        }

        [Fact]
        public void ExportThenImportIntoAFreshDataFolderRestoresEverything()
        {
            AddHistoryItem("copied text", pinned: true);
            AddHistoryItem("picture", imagePath: ImageFile("p.png"));
            AddImage("p.png");
            var vm = new MainViewModel();
            vm.AddSnippet(";addr", "1 Main Street", "address");
            vm.AddCollection("Links", "#e74c3c", "\uE71B");
            vm.Settings.QuickPasteBarHotkey = "AltQ";
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            vm.ExportZip(zip);

            // Switches to a new empty data folder so only the zip can supply what follows.
            MoveDataFolder();
            var target = new MainViewModel();
            // Keeps the list reference so Assert.Same can show that the import refilled the list
            // rather than replacing it.
            var items = target.AllItems;
            target.ImportZip(zip);
            File.Delete(zip);

            Assert.Same(items, target.AllItems);
            // The expected order is the reverse of insertion: the row added second comes first.
            Assert.Equal(new[] { "picture", "copied text" }, target.AllItems.Select(i => i.Content));
            Assert.Equal(1, target.PinnedCount);
            Assert.True(File.Exists(ImageFile("p.png")));
            Assert.Equal("AltQ", target.Settings.QuickPasteBarHotkey);
            Assert.Equal(("1 Main Street", "address"), (target.Snippets.Single().Content, target.Snippets.Single().Description));
            var collection = target.Collections.Single();
            Assert.Equal(("Links", "#e74c3c", "\uE71B"), (collection.Name, collection.Color, collection.Icon));
        }

        [Fact]
        public void ImportOfAFileThatIsNotAZipChangesNothing()
        {
            AddHistoryItem("kept");
            var vm = new MainViewModel();
            string notZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            File.WriteAllText(notZip, "not a zip");

            // Any exception type is accepted; the check after it shows the stored history was left
            // untouched.
            Assert.ThrowsAny<Exception>(() => vm.ImportZip(notZip));
            File.Delete(notZip);

            Assert.Equal("kept", new MainViewModel().AllItems.Single().Content);
        }

        [Fact]
        public void AddedAndUpdatedSnippetsAndCollectionsSurviveANewViewModel()
        {
            var vm = new MainViewModel();
            vm.AddSnippet(";a", "first", "one");
            vm.AddSnippet(";b", "second", "two");
            vm.AddCollection("Old", "#3498db", "\uE8EC");
            // Snippets[1] is the ";b" entry because the list keeps the order of the adds.
            vm.UpdateSnippet(vm.Snippets[1], "b;", "changed", "two!");
            vm.UpdateCollection(vm.Collections[0], "New", "#2ecc71", "\uE708");

            var fresh = new MainViewModel();
            Assert.Equal(new[] { (";a", "first", "one"), ("b;", "changed", "two!") },
                fresh.Snippets.Select(s => (s.Trigger, s.Content, s.Description)));
            var collection = fresh.Collections.Single();
            Assert.Equal(("New", "#2ecc71", "\uE708"), (collection.Name, collection.Color, collection.Icon));
        }

        [Fact]
        public void OptimizeDatabaseKeepsTheData()
        {
            AddHistoryItem("stays");
            var vm = new MainViewModel();
            // An empty description is accepted.
            vm.AddSnippet(";s", "snippet", "");

            // Vacuum compacts the database; the rows must still be there afterwards.
            vm.OptimizeDatabase();

            var fresh = new MainViewModel();
            Assert.Equal("stays", fresh.AllItems.Single().Content);
            Assert.Single(fresh.Snippets);
        }
    }
}
