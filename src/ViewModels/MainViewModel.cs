/*
 * Keeps an in-memory copy of the stored settings, clipboard history, snippets and collections, and
 * sends each change through one StorageService so the copy and the store agree. The constructor
 * loads settings first, then Reload refills the three observable lists; ImportZip and
 * ResetTotalApp repeat that sequence after changing the store. Adds write to storage before
 * touching a list, so a failing save leaves the list as it was. The counts are computed on each
 * read from AllItems, so they follow its contents without separate state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ClipboardPro.Models;
using ClipboardPro.Services;

namespace ClipboardPro.ViewModels
{
    /// <summary>
    /// Holds the settings and the history, snippet and collection lists, and stores every change.
    /// The lists are refilled in place, so the windows bound to them see clears and imports.
    /// </summary>
    public class MainViewModel
    {
        private readonly StorageService _storage = new StorageService();

        /// <summary>
        /// The setter is private, yet ResetSettings and ImportZip swap in a new object, so code
        /// holding an earlier Settings reference keeps the old one and must read the property
        /// again.
        /// </summary>
        public AppSettings Settings { get; private set; }
        /// <summary>
        /// The three lists keep their identity for the view model's lifetime; only Fill changes
        /// their contents.
        /// </summary>
        public ObservableCollection<ClipboardItem> AllItems { get; } = new();
        public ObservableCollection<SnippetItem> Snippets { get; } = new();
        public ObservableCollection<CollectionItem> Collections { get; } = new();

        public int TotalCount => AllItems.Count;
        /// <summary>
        /// Each read scans the whole history, so these counts cost one pass per call.
        /// </summary>
        public int PinnedCount => AllItems.Count(i => i.IsPinned);
        public int FavoriteCount => AllItems.Count(i => i.IsFavorite);

        public MainViewModel()
        {
            Settings = _storage.LoadSettings();
            Reload();
        }

        public void SaveSettings() => _storage.SaveSettings(Settings);

        public void ClearAll()
        {
            // Storage is cleared first: if ClearItems throws, the list still matches what is
            // stored.
            _storage.ClearItems();
            AllItems.Clear();
        }

        public void ResetSettings()
        {
            // Replaces the object with defaults and writes them at once, so a new view model reads
            // the defaults too.
            Settings = new AppSettings();
            SaveSettings();
        }

        /// <summary>
        /// Back to a fresh install: history, snippets, collections, images and settings. The
        /// licence and trial records stay.
        /// </summary>
        public void ResetTotalApp()
        {
            _storage.ClearAllData();
            // Runs after ClearAllData, so a settings file holding defaults is written back into
            // the emptied data folder.
            ResetSettings();
            Reload();
        }

        public void ExportZip(string path) => _storage.ExportZip(path, Settings);

        public void ImportZip(string path)
        {
            // If this throws, the next two lines never run and both Settings and the lists keep
            // their earlier contents.
            _storage.ImportZip(path);
            Settings = _storage.LoadSettings();
            Reload();
        }

        public void OptimizeDatabase() => _storage.Vacuum();

        public void AddSnippet(string trigger, string content, string description)
        {
            var snippet = new SnippetItem { Trigger = trigger, Content = content, Description = description };
            _storage.SaveSnippet(snippet);
            Snippets.Add(snippet);
        }

        public void UpdateSnippet(SnippetItem snippet, string trigger, string content, string description)
        {
            snippet.Trigger = trigger;
            snippet.Content = content;
            snippet.Description = description;
            _storage.SaveSnippet(snippet);
            // Setting the same item again raises a replace, so bound lists show the new values.
            Snippets[Snippets.IndexOf(snippet)] = snippet;
        }

        public void AddCollection(string name, string color, string icon)
        {
            var collection = new CollectionItem { Name = name, Color = color, Icon = icon };
            _storage.SaveCollection(collection);
            Collections.Add(collection);
        }

        public void UpdateCollection(CollectionItem collection, string name, string color, string icon)
        {
            collection.Name = name;
            collection.Color = color;
            collection.Icon = icon;
            _storage.SaveCollection(collection);
            // The item must already be in Collections: IndexOf gives -1 otherwise and the indexer
            // throws, after the save has already happened.
            Collections[Collections.IndexOf(collection)] = collection;
        }

        private void Reload()
        {
            Fill(AllItems, _storage.LoadItems());
            Fill(Snippets, _storage.LoadSnippets());
            Fill(Collections, _storage.LoadCollections());
        }

        /// <summary>
        /// Clear then one Add per item, instead of assigning a new collection, so bindings to the
        /// same list object see a reset followed by the new rows.
        /// </summary>
        private static void Fill<T>(ObservableCollection<T> target, List<T> items)
        {
            target.Clear();
            foreach (var item in items) target.Add(item);
        }
    }
}
