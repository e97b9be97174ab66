using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using App.Strings;
using ClipboardPro.Models;
using Microsoft.Data.Sqlite;

namespace ClipboardPro.Services
{
    /// <summary>
    /// Keeps the settings as JSON and the history, snippets and collections in one SQLite database,
    /// all in the data folder under %AppData%.
    /// </summary>
    public class StorageService
    {
        private const string SettingsFile = "settings.json";
        private const string DatabaseFile = "history.db";

        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringEntry24());
        public static string ImagesFolder => Path.Combine(DataFolder, StringTable.StringEntry25());
        private static string SettingsPath => Path.Combine(DataFolder, SettingsFile);
        private static string DatabasePath => Path.Combine(DataFolder, DatabaseFile);

        public StorageService()
        {
            Directory.CreateDirectory(DataFolder);
            Execute(@"CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY, content TEXT NOT NULL, image_path TEXT,
                        is_pinned INTEGER NOT NULL DEFAULT 0, is_favorite INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL);
                      CREATE TABLE IF NOT EXISTS snippets (id INTEGER PRIMARY KEY, trigger TEXT NOT NULL, content TEXT NOT NULL, description TEXT NOT NULL);
                      CREATE TABLE IF NOT EXISTS collections (id INTEGER PRIMARY KEY, name TEXT NOT NULL, icon TEXT NOT NULL, color TEXT NOT NULL);");
        }

        public AppSettings LoadSettings()
            => File.Exists(SettingsPath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings() : new AppSettings();

        public void SaveSettings(AppSettings settings)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }

        public List<ClipboardItem> LoadItems() => Query("SELECT id, content, image_path, is_pinned, is_favorite, created_at FROM items ORDER BY created_at DESC, id DESC",
            r => new ClipboardItem
            {
                Id = r.GetInt64(0),
                Content = r.GetString(1),
                ImagePath = r.IsDBNull(2) ? null : r.GetString(2),
                IsPinned = r.GetBoolean(3),
                IsFavorite = r.GetBoolean(4),
                CreatedAt = DateTime.Parse(r.GetString(5), null, System.Globalization.DateTimeStyles.RoundtripKind),
            });

        public List<SnippetItem> LoadSnippets() => Query("SELECT id, trigger, content, description FROM snippets ORDER BY id",
            r => new SnippetItem { Id = r.GetInt64(0), Trigger = r.GetString(1), Content = r.GetString(2), Description = r.GetString(3) });

        public List<CollectionItem> LoadCollections() => Query("SELECT id, name, icon, color FROM collections ORDER BY id",
            r => new CollectionItem { Id = r.GetInt64(0), Name = r.GetString(1), Icon = r.GetString(2), Color = r.GetString(3) });

        public void ClearItems() => Execute("DELETE FROM items");

        /// <summary>
        /// Empties history, snippets and collections and deletes the preview images. The settings
        /// are reset by the caller; the licence and trial records are not touched.
        /// </summary>
        public void ClearAllData()
        {
            Execute("DELETE FROM items; DELETE FROM snippets; DELETE FROM collections;");
            if (Directory.Exists(ImagesFolder)) Directory.Delete(ImagesFolder, true);
        }

        public void SaveSnippet(SnippetItem s)
        {
            if (s.Id == 0)
                s.Id = Insert("INSERT INTO snippets (trigger, content, description) VALUES ($a, $b, $c)", s.Trigger, s.Content, s.Description);
            else
                Execute("UPDATE snippets SET trigger = $a, content = $b, description = $c WHERE id = $id", s.Trigger, s.Content, s.Description, s.Id);
        }

        public void SaveCollection(CollectionItem c)
        {
            if (c.Id == 0)
                c.Id = Insert("INSERT INTO collections (name, icon, color) VALUES ($a, $b, $c)", c.Name, c.Icon, c.Color);
            else
                Execute("UPDATE collections SET name = $a, icon = $b, color = $c WHERE id = $id", c.Name, c.Icon, c.Color, c.Id);
        }

        public void Vacuum() => Execute("VACUUM");

        /// <summary>
        /// Writes the settings, the database and the preview images into one zip.
        /// </summary>
        public void ExportZip(string path, AppSettings settings)
        {
            if (File.Exists(path)) File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(zip.CreateEntry(SettingsFile).Open()))
                writer.Write(JsonSerializer.Serialize(settings));
            zip.CreateEntryFromFile(DatabasePath, DatabaseFile);
            if (Directory.Exists(ImagesFolder))
                foreach (var file in Directory.GetFiles(ImagesFolder))
                    zip.CreateEntryFromFile(file, StringTable.StringEntry25() + "/" + Path.GetFileName(file));
        }

        /// <summary>
        /// Restores what ExportZip writes: settings, database and the preview images, which replace
        /// the current ones. The zip is opened first, so a file that is not a zip changes nothing.
        /// </summary>
        public void ImportZip(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            if (Directory.Exists(ImagesFolder)) Directory.Delete(ImagesFolder, true);
            Directory.CreateDirectory(ImagesFolder);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName == SettingsFile)
                    entry.ExtractToFile(SettingsPath, true);
                else if (entry.FullName == DatabaseFile)
                    entry.ExtractToFile(DatabasePath, true);
                else if (entry.FullName.StartsWith(StringTable.StringEntry25() + "/") && entry.Name.Length > 0)
                    entry.ExtractToFile(Path.Combine(ImagesFolder, entry.Name), true);
            }
        }

        // Pooling is off so that no connection keeps the database file open between calls, and
        // export and import can read and replace the file itself.
        private static SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            string[] names = { "$a", "$b", "$c", "$id" };
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue(names[i], values[i]);
            return command;
        }

        private static void Execute(string sql, params object[] values)
        {
            using var connection = Open();
            Command(connection, sql, values).ExecuteNonQuery();
        }

        private static long Insert(string sql, params object[] values)
        {
            using var connection = Open();
            return (long)Command(connection, sql + "; SELECT last_insert_rowid();", values).ExecuteScalar()!;
        }

        private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read)
        {
            using var connection = Open();
            using var reader = Command(connection, sql, Array.Empty<object>()).ExecuteReader();
            var list = new List<T>();
            while (reader.Read()) list.Add(read(reader));
            return list;
        }
    }
}
