/*
 * Builds and runs a borderless modal dialog, entirely in code, for creating or editing a snippet
 * made of a trigger, content and an optional description. The constructor lays out a themed card
 * of labels, text boxes, an error line and buttons, then fills the boxes from an existing item if
 * one is passed. Save validates the input in a fixed order, copies the values into the public
 * properties and sets DialogResult to true. Cancel and the close button set it to false. Callers
 * read Trigger, Content and Description only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using App.Strings;
using ClipboardPro.Models;

namespace ClipboardPro.Views;

public class AddSnippetDialog : Window
{
    /// <summary>
    /// These keep their empty defaults unless Save passes every check, so they mean nothing after a
    /// cancelled dialog.
    /// </summary>
    public string Trigger { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;

    private readonly TextBox _triggerBox;
    private readonly TextBox _contentBox;
    private readonly TextBox _descBox;

    /// <summary>
    /// Passing null opens the dialog in add mode. Passing an item switches the title, heading and
    /// save text to their edit variants and pre-fills the three boxes.
    /// </summary>
    public AddSnippetDialog(SnippetItem? existing = null)
    {
        Title                 = existing == null ? StringTable.StringEntry1() : StringTable.StringEntry0();
        Width                 = 500;
        SizeToContent         = SizeToContent.Height;
        // No system chrome and a transparent window background let the card's rounded corners and
        // drop shadow show. This is why the dialog draws its own close button and handles dragging
        // itself.
        WindowStyle           = WindowStyle.None;
        AllowsTransparency    = true;
        Background            = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode            = ResizeMode.NoResize;

        // ── Outer card ────────────────────────────────────────
        var card = new Border
        {
            CornerRadius    = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(28, 24, 28, 24),
        };
        // Resource references, unlike fixed brushes, follow the application's resources when they
        // change, so the card tracks the active theme.
        card.SetResourceReference(Border.BackgroundProperty, StringTable.StringEntry2());
        card.SetResourceReference(Border.BorderBrushProperty, StringTable.StringEntry3());
        card.Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.25, Color = Colors.Black };
        // Any exception from DragMove is swallowed, so a drag that can't start leaves the dialog
        // open instead of crashing it.
        card.MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };

        var root = new StackPanel { Margin = new Thickness(0) };

        // ── Title bar ─────────────────────────────────────────
        var titleBar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 20) };
        var titleText = new TextBlock
        {
            Text       = existing == null ? StringTable.StringEntry4() : StringTable.StringEntry0(),
            FontSize   = 20,
            FontWeight = FontWeights.Bold,
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringEntry5());
        DockPanel.SetDock(titleText, Dock.Left);
        titleBar.Children.Add(titleText);

        var closeBtn = new Button
        {
            Content         = StringTable.StringEntry6(),
            FontFamily      = new FontFamily(StringTable.StringEntry7()),
            FontSize        = 12,
            Width           = 28,
            Height          = 28,
            Cursor          = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Background      = Brushes.Transparent,
        };
        closeBtn.SetResourceReference(Control.ForegroundProperty, StringTable.StringEntry8());
        // On a window opened with ShowDialog, setting DialogResult closes it and returns that
        // value to the caller.
        closeBtn.Click += (_, _) => DialogResult = false;
        DockPanel.SetDock(closeBtn, Dock.Right);
        titleBar.Children.Add(closeBtn);
        root.Children.Add(titleBar);

        // ── Hint ──────────────────────────────────────────────
        var hint = new TextBlock
        {
            Text          = StringTable.StringEntry9(),
            FontSize      = 12,
            Margin        = new Thickness(0, 0, 0, 20),
            TextWrapping  = TextWrapping.Wrap,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringEntry10());
        root.Children.Add(hint);

        // ── Trigger ───────────────────────────────────────────
        root.Children.Add(MakeLabel(StringTable.StringEntry11()));
        _triggerBox = MakeTextBox();
        _triggerBox.Margin = new Thickness(0, 6, 0, 16);
        root.Children.Add(_triggerBox);

        // ── Content ───────────────────────────────────────────
        root.Children.Add(MakeLabel(StringTable.StringEntry12()));
        // The multiline variant keeps an automatic height, so MinHeight and MaxHeight let the box
        // grow from 90 to 200 pixels as lines are added.
        _contentBox = MakeTextBox(multiline: true);
        _contentBox.MinHeight    = 90;
        _contentBox.MaxHeight    = 200;
        _contentBox.AcceptsReturn= true;
        _contentBox.TextWrapping = TextWrapping.Wrap;
        _contentBox.Margin       = new Thickness(0, 6, 0, 16);
        root.Children.Add(_contentBox);

        // ── Description ───────────────────────────────────────
        root.Children.Add(MakeLabel(StringTable.StringEntry13()));
        _descBox = MakeTextBox();
        _descBox.Margin = new Thickness(0, 6, 0, 24);
        root.Children.Add(_descBox);

        // ── Error label ───────────────────────────────────────
        var errorLabel = new TextBlock { FontSize = 12, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
        errorLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringEntry8());
        root.Children.Add(errorLabel);

        // ── Buttons ───────────────────────────────────────────
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var cancelBtn = new Button
        {
            Width  = 100, Height = 38,
            Margin = new Thickness(0, 0, 10, 0),
            Cursor = Cursors.Hand,
            FontSize = 13,
        };
        var cancelText = new TextBlock { Text = StringTable.StringEntry14(), FontSize = 13 };
        cancelText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringEntry15());
        cancelBtn.Content = cancelText;
        cancelBtn.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringEntry16());
        cancelBtn.Click += (_, _) => DialogResult = false;
        btnPanel.Children.Add(cancelBtn);

        var saveBtn = new Button
        {
            Width      = 130, Height = 38,
            FontWeight = FontWeights.Bold,
            FontSize   = 13,
            Cursor     = Cursors.Hand,
            BorderThickness = new Thickness(0),
        };
        saveBtn.SetResourceReference(Control.BackgroundProperty, StringTable.StringEntry17());
        saveBtn.Foreground  = Brushes.White;
        var saveText = new TextBlock
        {
            Text       = existing == null ? StringTable.StringEntry19() : StringTable.StringEntry18(),
            Foreground = Brushes.White,
        };
        saveBtn.Content = saveText;
        saveBtn.Resources.Add(typeof(Border),
            new System.Windows.Style(typeof(Border))
            {
                Setters = { new System.Windows.Setter(Border.CornerRadiusProperty, new CornerRadius(10)) }
            });
        // Checks run in order: blank trigger, then trigger punctuation, then blank content. The
        // first failure shows its message, focuses the offending box and returns without setting
        // DialogResult, so the dialog stays open.
        saveBtn.Click += (_, _) =>
        {
            // Trimming comes first, so the punctuation check sees the real first and last
            // characters and surrounding spaces are never stored.
            var trig = _triggerBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(trig))
            {
                errorLabel.Text = StringTable.StringEntry457(); errorLabel.Visibility = Visibility.Visible;
                _triggerBox.Focus(); return;
            }
            // With " ;sig " the trimmed value ";sig" starts with ';' and passes. With "sig"
            // neither end is in the special set, so the check fails.
            if (!IsValidTriggerChar(trig))
            {
                errorLabel.Text = StringTable.StringEntry458(); errorLabel.Visibility = Visibility.Visible;
                _triggerBox.Focus(); return;
            }
            if (string.IsNullOrWhiteSpace(_contentBox.Text))
            {
                errorLabel.Text = StringTable.StringEntry459(); errorLabel.Visibility = Visibility.Visible;
                _contentBox.Focus(); return;
            }
            Trigger     = trig;
            // Content is checked with IsNullOrWhiteSpace but stored untrimmed, so its leading and
            // trailing whitespace and line breaks are kept. Description is trimmed and may be
            // empty.
            Content     = _contentBox.Text;
            Description = _descBox.Text.Trim();
            DialogResult = true;
        };
        btnPanel.Children.Add(saveBtn);
        root.Children.Add(btnPanel);

        card.Child   = root;
        // The class declares its own string Content property, which hides Window.Content, so the
        // base prefix is required to set the window's visual content.
        base.Content = card;

        if (existing != null)
        {
            _triggerBox.Text = existing.Trigger;
            _contentBox.Text = existing.Content;
            // A null description falls back to a table string, so the box is never handed null.
            _descBox.Text    = existing.Description ?? StringTable.StringEntry20();
        }

        // Focus waits for Loaded because the box can't take focus before the window is shown.
        Loaded += (_, _) => _triggerBox.Focus();
    }

    /// <summary>
    /// Returns true when the first or the last character is one of the listed punctuation marks.
    /// For example "a-" and "#x" pass but "abc" does not. Null or empty returns false, though Save
    /// already rejects blank triggers before calling this.
    /// </summary>
    private static bool IsValidTriggerChar(string t)
    {
        if (string.IsNullOrEmpty(t)) return false;
        const string special = ";./!@#:,?*-_+=~";
        if (special.IndexOf(t[0]) >= 0) return true;
        if (special.IndexOf(t[^1]) >= 0) return true;
        return false;
    }

    private static TextBlock MakeLabel(string text)
    {
        var tb = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringEntry5());
        return tb;
    }

    private static TextBox MakeTextBox(bool multiline = false)
    {
        var tb = new TextBox
        {
            FontSize        = 13,
            Height          = multiline ? double.NaN : 38,
            Padding         = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(1),
        };
        tb.SetResourceReference(Control.BackgroundProperty, StringTable.StringEntry21());
        tb.SetResourceReference(Control.ForegroundProperty, StringTable.StringEntry5());
        tb.SetResourceReference(Control.BorderBrushProperty, StringTable.StringEntry3());
        tb.SetResourceReference(TextBox.CaretBrushProperty, StringTable.StringEntry17());
        // An implicit Border style in the box's own resources reaches the Border inside its
        // template and rounds it to 8 without a custom template. The save button uses the same
        // approach with radius 10.
        tb.Resources.Add(typeof(Border),
            new System.Windows.Style(typeof(Border))
            {
                Setters = { new System.Windows.Setter(Border.CornerRadiusProperty, new CornerRadius(8)) }
            });
        return tb;
    }
}
