using System;
using System.IO;
using ClipboardPro.Services;
using Microsoft.Data.Sqlite;
using Xunit;

// The tests move the data folder through an environment variable, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipboardPro.Tests
{
    /// <summary>
    /// Points %AppData% (XDG_CONFIG_HOME on Linux) at a new temporary folder for each test, so the
    /// data folder of StorageService, LicenseService and TrialService is never the real one.
    /// </summary>
    public abstract class TestDataFolder : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "clipboard-tests-" + Guid.NewGuid());

        protected TestDataFolder() => MoveDataFolder();

        /// <summary>Starts over in an empty data folder, as on a fresh install.</summary>
        protected void MoveDataFolder()
        {
            // The folder must exist: GetFolderPath answers an empty path for a missing one.
            string appData = Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString())).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        }

        /// <summary>History items reach the program only by import, so the tests write them directly.</summary>
        protected static void AddHistoryItem(string content, string? imagePath = null, bool pinned = false, bool favorite = false)
        {
            new StorageService();
            using var connection = new SqliteConnection($"Data Source={Path.Combine(StorageService.DataFolder, "history.db")};Pooling=False");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO items (content, image_path, is_pinned, is_favorite, created_at) VALUES ($c, $i, $p, $f, $t)";
            command.Parameters.AddWithValue("$c", content);
            command.Parameters.AddWithValue("$i", (object?)imagePath ?? DBNull.Value);
            command.Parameters.AddWithValue("$p", pinned);
            command.Parameters.AddWithValue("$f", favorite);
            command.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o"));
            command.ExecuteNonQuery();
        }

        /// <summary>Writes the trial's recorded start, as TrialService records it.</summary>
        protected static void RecordTrialStart(DateTime start)
        {
            Directory.CreateDirectory(StorageService.DataFolder);
            File.WriteAllText(Path.Combine(StorageService.DataFolder, "trial.dat"), start.ToString("o"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }
}
