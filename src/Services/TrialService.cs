using System;
using System.Globalization;
using System.IO;

namespace ClipboardPro.Services
{
    /// <summary>
    /// The trial runs for a fixed length from its first use, whose time is recorded in the data
    /// folder. Reset, import and export leave the record alone.
    /// </summary>
    public class TrialService
    {
        public static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
        private static string RecordPath => Path.Combine(StorageService.DataFolder, "trial.dat");

        /// <summary>
        /// Records the start on first use. A record that cannot be read counts as a start long
        /// past, so a damaged record ends the trial instead of starting it again.
        /// </summary>
        private static DateTime GetTrialStart()
        {
            if (!File.Exists(RecordPath))
            {
                Directory.CreateDirectory(StorageService.DataFolder);
                File.WriteAllText(RecordPath, DateTime.UtcNow.ToString("o"));
            }
            return DateTime.TryParse(File.ReadAllText(RecordPath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start)
                ? start.ToUniversalTime() : DateTime.MinValue;
        }

        public TimeSpan GetTrialRemaining()
        {
            TimeSpan remaining = GetTrialStart() + TrialLength - DateTime.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        public int GetTrialPercentUsed() => (int)Math.Clamp(100 * (1 - GetTrialRemaining() / TrialLength), 0, 100);
    }
}
