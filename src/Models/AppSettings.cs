namespace ClipboardPro.Models
{
    /// <summary>
    /// The user's settings, kept as JSON in the data folder. Defaults are what a fresh install shows.
    /// </summary>
    public class AppSettings
    {
        public string MainWindowHotkey { get; set; } = string.Empty;
        public string MiniModeHotkey { get; set; } = string.Empty;
        public string QuickPasteBarHotkey { get; set; } = string.Empty;
        public int MaxHistoryDays { get; set; }
        public int MaxHistoryItems { get; set; }
        public int ThemeMode { get; set; }
        public int QuickDropAction { get; set; }
        public bool LaunchOnStartup { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool AutoDeleteOldItems { get; set; }
        public bool MergeConsecutiveDuplicates { get; set; }
        public bool AlwaysOnTop { get; set; }
        public bool EnableTransparency { get; set; }
        public bool EnableQuickPasteBar { get; set; }
        public bool EnableSensitiveMasking { get; set; }
        public bool EnableTextExpander { get; set; }
        public double WindowOpacity { get; set; } = 1.0;
    }
}
