using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Strings;
using ClipboardPro.Models;
using ClipboardPro.ViewModels;

namespace ClipboardPro.Views
{
    /// <summary>
    /// A small topmost window that lists the history, newest first; a click puts an item's text on
    /// the clipboard. The main window shows and hides it.
    /// </summary>
    public class QuickPasteBar : Window
    {
        public QuickPasteBar(MainViewModel vm)
        {
            Width = 300;
            MaxHeight = 360;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            BorderThickness = new Thickness(1);
            SetResourceReference(BackgroundProperty, StringTable.StringEntry2());
            SetResourceReference(BorderBrushProperty, StringTable.StringEntry3());

            var list = new ListBox
            {
                ItemsSource = vm.AllItems,
                DisplayMemberPath = nameof(ClipboardItem.Content),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(6),
            };
            list.SetResourceReference(ForegroundProperty, StringTable.StringEntry5());
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.SelectionChanged += (_, _) =>
            {
                if (list.SelectedItem is not ClipboardItem item) return;
                // The clipboard may be held by another program; the click is then lost.
                try { Clipboard.SetText(item.Content); }
                catch { }
                // Cleared so that the same item can be clicked again.
                list.SelectedIndex = -1;
            };
            MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
            Content = list;
        }
    }
}
