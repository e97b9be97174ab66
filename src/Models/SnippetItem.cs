namespace ClipboardPro.Models
{
    public class SnippetItem
    {
        public long Id { get; set; }
        public string Trigger { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
