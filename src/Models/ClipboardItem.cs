using System;

namespace ClipboardPro.Models
{
    /// <summary>
    /// One history entry: copied text, or a preview image stored in the data folder's image folder.
    /// </summary>
    public class ClipboardItem
    {
        public long Id { get; set; }
        public string Content { get; set; } = string.Empty;
        public string? ImagePath { get; set; }
        public bool IsPinned { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
