/*
 * Builds a borderless, rounded modal WPF prompt that asks for a name and lets the user pair it
 * with one icon-and-color preset. The constructor assembles the whole visual tree in code. It
 * preselects the preset that matches the default icon and color. It wires handlers that copy the
 * picked preset into SelectedIcon and SelectedColor. The Create button, or Enter in the text box,
 * stores the name in Result and closes with DialogResult true, but only when the name has
 * non-whitespace text; Cancel closes with false. Callers read Result, SelectedIcon and
 * SelectedColor after ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using App.Strings;

namespace ClipboardPro.Views
{
    /// <summary>
    /// Pairs a glyph string with a color string that BrushConverter must be able to parse.
    /// Instances ride in each ComboBoxItem's Tag so the selection handler can recover both values.
    /// </summary>
    public class IconOption
    {
        public string Icon { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }

    /// <summary>
    /// Must be opened with ShowDialog, because the button handlers set DialogResult, which WPF only
    /// allows on a window shown modally.
    /// </summary>
    public class InputDialog : Window
    {
        /// <summary>
        /// Read after construction by the Create, Enter and Loaded handlers.
        /// </summary>
        private readonly TextBox _nameBox;
        /// <summary>
        /// Stays string.Empty unless Create succeeds, so a cancelled dialog leaves it empty.
        /// </summary>
        public string Result { get; private set; } = string.Empty;
        /// <summary>
        /// These initializers run before the constructor body, which overwrites both with the
        /// defaultColor and defaultIcon arguments.
        /// </summary>
        public string SelectedColor { get; private set; } = StringTable.StringEntry35();
        public string SelectedIcon { get; private set; } = StringTable.StringEntry36();

        /// <summary>
        /// defaultIcon and defaultColor pick the initially selected preset, defaultName prefills
        /// the text box, and actionText becomes the label of the confirm button.
        /// </summary>
        public InputDialog(string title, string prompt, string defaultName = "", string defaultColor = "#3498db", string defaultIcon = "\uE8EC", string actionText = "CREATE")
        {
            Title = title;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            // WPF requires WindowStyle.None when AllowsTransparency is true. With the transparent
            // background, only the rounded border and its shadow are drawn.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // CenterOwner positions the dialog relative to this owner, the application's main
            // window.
            Owner = Application.Current.MainWindow;
            
            SelectedColor = defaultColor;
            SelectedIcon = defaultIcon;

            // Uses a resource reference rather than a one-time lookup, so the window's opacity
            // follows later changes to that resource.
            SetResourceReference(OpacityProperty, StringTable.StringEntry37());

            // The 15 px padding leaves transparent room around mainBorder, so its 15 px blur
            // shadow is not clipped at the window edge.
            Border outerWrapper = new()
            {
                Padding = new Thickness(15) 
            };

            Border mainBorder = new()
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources[StringTable.StringEntry21()],
                CornerRadius = new CornerRadius(16),
                BorderBrush = (Brush)new BrushConverter().ConvertFromString(StringTable.StringEntry38())!,
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 15,
                    ShadowDepth = 2,
                    Opacity = 0.15,
                    Color = Colors.Black
                }
            };

            StackPanel panel = new() { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = prompt,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources[StringTable.StringEntry5()],
                FontSize = 16,
                Margin = new Thickness(0, 8, 0, 20),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            Border inputContainer = new()
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources[StringTable.StringEntry39()],
                CornerRadius = new CornerRadius(12),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources[StringTable.StringEntry3()],
                BorderThickness = new Thickness(1),
                Height = 48
            };

            Grid inputGrid = new();
            // Column 0 is a fixed 50 px for the icon picker; column 1 takes the remaining width
            // for the name box.
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Array order is the ComboBox index order. Colors repeat, and entry 65 appears twice
            // with different colors, so an option is identified by its icon and color together.
            IconOption[] presets = new[]
            {
                new IconOption { Icon = StringTable.StringEntry36(), Color = StringTable.StringEntry35() },
                new IconOption { Icon = StringTable.StringEntry40(), Color = StringTable.StringEntry41() },
                new IconOption { Icon = StringTable.StringEntry42(), Color = StringTable.StringEntry43() },
                new IconOption { Icon = StringTable.StringEntry44(), Color = StringTable.StringEntry45() },
                new IconOption { Icon = StringTable.StringEntry46(), Color = StringTable.StringEntry47() },
                new IconOption { Icon = StringTable.StringEntry48(), Color = StringTable.StringEntry35() },
                new IconOption { Icon = StringTable.StringEntry49(), Color = StringTable.StringEntry50() },
                new IconOption { Icon = StringTable.StringEntry51(), Color = StringTable.StringEntry52() },
                new IconOption { Icon = StringTable.StringEntry53(), Color = StringTable.StringEntry54() },
                new IconOption { Icon = StringTable.StringEntry55(), Color = StringTable.StringEntry56() },
                new IconOption { Icon = StringTable.StringEntry57(), Color = StringTable.StringEntry58() },
                new IconOption { Icon = StringTable.StringEntry59(), Color = StringTable.StringEntry60() },
                new IconOption { Icon = StringTable.StringEntry61(), Color = StringTable.StringEntry62() },
                new IconOption { Icon = StringTable.StringEntry63(), Color = StringTable.StringEntry64() },
                new IconOption { Icon = StringTable.StringEntry65(), Color = StringTable.StringEntry66() },
                new IconOption { Icon = StringTable.StringEntry67(), Color = StringTable.StringEntry45() },
                new IconOption { Icon = StringTable.StringEntry68(), Color = StringTable.StringEntry50() },
                new IconOption { Icon = StringTable.StringEntry69(), Color = StringTable.StringEntry35() },
                new IconOption { Icon = StringTable.StringEntry70(), Color = StringTable.StringEntry41() },
                new IconOption { Icon = StringTable.StringEntry71(), Color = StringTable.StringEntry58() },
                new IconOption { Icon = StringTable.StringEntry72(), Color = StringTable.StringEntry54() },
                new IconOption { Icon = StringTable.StringEntry73(), Color = StringTable.StringEntry41() },
                new IconOption { Icon = StringTable.StringEntry74(), Color = StringTable.StringEntry75() },
                new IconOption { Icon = StringTable.StringEntry76(), Color = StringTable.StringEntry45() },
                new IconOption { Icon = StringTable.StringEntry77(), Color = StringTable.StringEntry50() },
                new IconOption { Icon = StringTable.StringEntry78(), Color = StringTable.StringEntry35() },
                new IconOption { Icon = StringTable.StringEntry79(), Color = StringTable.StringEntry41() },
                new IconOption { Icon = StringTable.StringEntry80(), Color = StringTable.StringEntry58() },
                new IconOption { Icon = StringTable.StringEntry81(), Color = StringTable.StringEntry54() },
                new IconOption { Icon = StringTable.StringEntry82(), Color = StringTable.StringEntry56() },
                new IconOption { Icon = StringTable.StringEntry83(), Color = StringTable.StringEntry35() },
                new IconOption { Icon = StringTable.StringEntry65(), Color = StringTable.StringEntry50() }
            };

            ComboBox icon_picker = new()
            {
                Style = (System.Windows.Style)Application.Current.Resources[StringTable.StringEntry84()],
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 0, 0, 0)
            };
            // Registered with the ScrollViewer type as its key, so the resource acts as the
            // implicit style for ScrollViewers inside this ComboBox, such as the one in its
            // dropdown.
            icon_picker.Resources.Add(typeof(ScrollViewer), Application.Current.Resources[StringTable.StringEntry85()]);

            // Falls back to index 0 when no preset matches. The loop has no break, so if several
            // presets match, the last one wins.
            int selectedIndex = 0;
            for (int i = 0; i < presets.Length; i++)
            {
                IconOption opt = presets[i];
                TextBlock glyph = new()
                {
                    Text = opt.Icon,
                    FontFamily = new FontFamily(StringTable.StringEntry7()),
                    FontSize = 18,
                    Foreground = (Brush)new BrushConverter().ConvertFromString(opt.Color)!,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon_picker.Items.Add(new ComboBoxItem { Content = glyph, Tag = opt, Padding = new Thickness(8) });
                
                // Icons must match exactly, while colors ignore case. So a defaultColor differing
                // from a preset's color only in letter case still selects that preset.
                if (opt.Icon == defaultIcon && opt.Color.Equals(defaultColor, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                }
            }
            
            // Set before the SelectionChanged handler is attached, so this initial selection does
            // not run it. SelectedIcon and SelectedColor keep the constructor arguments, even when
            // nothing matched and preset 0 is shown.
            icon_picker.SelectedIndex = selectedIndex;
            
            icon_picker.SelectionChanged += (object _s, SelectionChangedEventArgs _e) =>
            {
                // Only a ComboBoxItem whose Tag holds an IconOption updates the two properties;
                // any other selection leaves them unchanged.
                if (icon_picker.SelectedItem is ComboBoxItem item)
                {
                    IconOption? option = item.Tag as IconOption;
                    if (option != null)
                    {
                        SelectedIcon = option.Icon;
                        SelectedColor = option.Color;
                    }
                }
            };
            
            Grid.SetColumn(icon_picker, 0);
            inputGrid.Children.Add(icon_picker);

            // Prefilled with defaultName; the Loaded handler selects that text.
            _nameBox = new()
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources[StringTable.StringEntry5()],
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 16, 0),
                FontSize = 15,
                Tag = StringTable.StringEntry86(),
                Text = defaultName
            };

            Grid.SetColumn(_nameBox, 1);
            inputGrid.Children.Add(_nameBox);

            inputContainer.Child = inputGrid;
            panel.Children.Add(inputContainer);

            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 24, 0, 0)
            };

            Button cancel_button = new()
            {
                Content = StringTable.StringEntry87(),
                Style = (System.Windows.Style)Application.Current.Resources[StringTable.StringEntry88()],
                Width = 110,
                Height = 44,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Setting DialogResult on the modal window makes ShowDialog return false; Result stays
            // empty.
            cancel_button.Click += (object _s, RoutedEventArgs _e) => { DialogResult = false; Close(); };

            Button create_button = new()
            {
                Content = actionText,
                Style = (System.Windows.Style)Application.Current.Resources[StringTable.StringEntry89()],
                Width = 120,
                Height = 44
            };
            create_button.Click += (object _s, RoutedEventArgs _e) => 
            {
                // Empty or whitespace-only input is ignored and the dialog stays open. Otherwise
                // the text is stored exactly as typed, including any surrounding spaces.
                if (!string.IsNullOrWhiteSpace(_nameBox.Text))
                {
                    Result = _nameBox.Text;
                    DialogResult = true;
                    Close();
                }
            };

            buttons.Children.Add(cancel_button);
            buttons.Children.Add(create_button);
            panel.Children.Add(buttons);

            mainBorder.Child = panel;
            outerWrapper.Child = mainBorder;
            Content = outerWrapper;

            // Enter raises the Create button's Click routed event, so keyboard submission goes
            // through the same validation as a mouse click.
            _nameBox.KeyDown += (object _s, System.Windows.Input.KeyEventArgs e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    create_button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            
            mainBorder.MouseLeftButtonDown += (object _s, System.Windows.Input.MouseButtonEventArgs e) => 
            { 
                // The window has no title bar, so dragging the border moves it. DragMove is only
                // valid while the left button is down, hence the check.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); 
            };

            // Focus is set on Loaded, once the text box is in a shown window. Selecting a
            // prefilled name lets typing replace it, while an empty box is left as is.
            Loaded += (_s, _e) => 
            {
                _nameBox.Focus();
                if (!string.IsNullOrEmpty(_nameBox.Text))
                {
                    _nameBox.SelectAll();
                }
            };
        }
    }
}
