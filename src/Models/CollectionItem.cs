namespace ClipboardPro.Models
{
    public class CollectionItem
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }
}
