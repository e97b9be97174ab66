/*
 * Mirrors the view model's settings object into the window's controls, and writes every control
 * back whenever one of them changes. Each save persists the settings and applies them to the
 * theme, this window and an owning MainWindow. The _isLoading flag guards the round trip, so
 * change events raised while controls are being filled never save half-loaded values. Navigation
 * buttons swap which content panel is visible. The license section asks LicenseService for status
 * and drives activation, transfer requests and transfer-status checks, with _awaitingTransfer
 * deciding what the two license buttons do. Data actions confirm through a dialog and then reload
 * the controls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Strings;
using ClipboardPro.Services;
using ClipboardPro.ViewModels;

namespace ClipboardPro.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; it is both the source LoadSettings reads and the target
        /// SaveSettings writes, and it also supplies the item counts and the history used by image
        /// cleanup.
        /// </summary>
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// A single instance per window, used for every license status, activation, transfer and
        /// cache call made here.
        /// </summary>
        private readonly LicenseService _licenseService = new LicenseService();
        /// <summary>
        /// Starts true so that change handlers fired while XAML is applied and the controls are
        /// first filled return before saving; the constructor's finally block clears it.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// True once a transfer has been requested or a cached pending transfer is found. While it
        /// is set, the activate button checks transfer status instead of activating, and the
        /// request button re-runs that check. Only ShowRequestTransferButton and
        /// ShowCheckTransferStatusButton change it.
        /// </summary>
        private bool _awaitingTransfer;
        /// <summary>
        /// Keeps RefreshTransferStatusAsync from running twice at once; every caller is on the UI
        /// thread, so a plain bool is enough.
        /// </summary>
        private bool _isRefreshingTransfer;
        /// <summary>
        /// Static, so all settings windows share these brushes; they feed ShowFeedback and the
        /// license badge text.
        /// </summary>
        private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(34, 197, 94));  // #22c55e — success green
        private static readonly SolidColorBrush DangerBrush = new(Color.FromRgb(239, 68, 68));  // #ef4444 — danger red
        private static readonly SolidColorBrush WarningBrush = new(Color.FromRgb(251, 191, 36));  // #fbbf24 — warning amber
        private static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(148, 163, 184));  // #94a3b8 — slate
        public SettingsWindow(MainViewModel vm)
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();
            _viewModel = vm;
            DataContext = _viewModel;
            // Set up settings UI 
            LoadSettings();
            // A failure reading the machine id or license status is swallowed, so the window still
            // opens with an empty license area; finally makes sure _isLoading ends false either
            // way.
            try
            {
                MachineIdText!.Text = LicenseService.GetMachineId();
                UpdateLicenseUI();
            }
            catch
            {
                /* Non-critical */
            }
            finally
            {
                _isLoading = false;
            }
        }
        /// <summary>
        /// Copies every stored setting into its control. It raises _isLoading for the duration, so
        /// OnSettingChanged and OnOpacityChanged, which fire on these assignments, return early.
        /// Without this, checking one box would save while later controls still held stale values.
        /// </summary>
        private void LoadSettings()
        {
            _isLoading = true;
            var s = _viewModel.Settings;
            MainWindowHotkeyTextBox!.Text = s.MainWindowHotkey;
            MiniModeHotkeyTextBox!.Text = s.MiniModeHotkey;
            QuickPasteBarHotkeyTextBox!.Text = s.QuickPasteBarHotkey;
            MaxHistoryDaysTextBox!.Text = s.MaxHistoryDays.ToString();
            MaxHistoryItemsTextBox!.Text = s.MaxHistoryItems.ToString();
            LaunchOnStartupCheckBox!.IsChecked = s.LaunchOnStartup;
            MinimizeToTrayCheckBox!.IsChecked = s.MinimizeToTray;
            AutoDeleteOldItemsCheckBox!.IsChecked = s.AutoDeleteOldItems;
            MergeConsecutiveDuplicatesCheckBox!.IsChecked = s.MergeConsecutiveDuplicates;
            AlwaysOnTopCheckBox!.IsChecked = s.AlwaysOnTop;
            EnableTransparencyCheckBox!.IsChecked = s.EnableTransparency;
            EnableQuickPasteBarCheckBox!.IsChecked = s.EnableQuickPasteBar;
            EnableSensitiveMaskingCheckBox!.IsChecked = s.EnableSensitiveMasking;
            EnableTextExpanderCheckBox!.IsChecked = s.EnableTextExpander;
            // The stored integer is used directly as the item index, so the order of combobox
            // items must match the stored numbering.
            ThemeModeComboBox!.SelectedIndex = s.ThemeMode;
            QuickDropActionComboBox!.SelectedIndex = s.QuickDropAction;
            OpacitySlider!.Value = s.WindowOpacity;
            // The opacity fraction is turned into a truncated percentage followed by a suffix
            // entry; for example 0.5 gives 50, and 0.999 gives 99, not 100.
            OpacityValueText!.Text = $"{(int)(s.WindowOpacity * 100)}{StringTable.StringEntry33()}";
            // These counts are a snapshot, refreshed only when LoadSettings runs again, as it does
            // after clear, reset and import.
            TotalCountText!.Text = $"{StringTable.StringEntry187()}{_viewModel.TotalCount}";
            PinnedFavoriteCountText!.Text = $"{StringTable.StringEntry188()}{_viewModel.PinnedCount}{StringTable.StringEntry189()}{_viewModel.FavoriteCount}";
            _isLoading = false;
        }
        private void SaveSettings()
        {
            // Returns while loading, and also when change events fire during InitializeComponent
            // before the named fields are assigned.
            if (_isLoading || _viewModel == null || MainWindowHotkeyTextBox == null || QuickPasteBarHotkeyTextBox == null) return;
            var s = _viewModel.Settings;
            s.MainWindowHotkey = MainWindowHotkeyTextBox.Text;
            s.MiniModeHotkey = MiniModeHotkeyTextBox!.Text;
            s.QuickPasteBarHotkey = QuickPasteBarHotkeyTextBox.Text;
            // Text that does not parse as an integer, such as blank or letters, keeps the previous
            // value; nothing here checks the range, so 0 or -5 is stored as typed.
            if (int.TryParse(MaxHistoryDaysTextBox!.Text, out int days))
                s.MaxHistoryDays = days;
            if (int.TryParse(MaxHistoryItemsTextBox!.Text, out int items))
                s.MaxHistoryItems = items;
            // For a three-state box, == true treats an unset state as off and != false treats it
            // as on. LaunchOnStartup, AlwaysOnTop, EnableQuickPasteBar and EnableTextExpander use
            // the first rule; the other four use the second.
            s.LaunchOnStartup = LaunchOnStartupCheckBox!.IsChecked == true;
            s.MinimizeToTray = MinimizeToTrayCheckBox!.IsChecked != false;
            s.AutoDeleteOldItems = AutoDeleteOldItemsCheckBox!.IsChecked != false;
            s.MergeConsecutiveDuplicates = MergeConsecutiveDuplicatesCheckBox!.IsChecked != false;
            s.AlwaysOnTop = AlwaysOnTopCheckBox!.IsChecked == true;
            s.EnableTransparency = EnableTransparencyCheckBox!.IsChecked != false;
            s.EnableQuickPasteBar = EnableQuickPasteBarCheckBox!.IsChecked == true;
            s.EnableSensitiveMasking = EnableSensitiveMaskingCheckBox!.IsChecked != false;
            s.EnableTextExpander = EnableTextExpanderCheckBox!.IsChecked == true;
            s.ThemeMode = ThemeModeComboBox!.SelectedIndex;
            s.QuickDropAction = QuickDropActionComboBox!.SelectedIndex;
            // The slider value is stored as is, so the slider's own minimum and maximum are the
            // only bounds on WindowOpacity.
            s.WindowOpacity = OpacitySlider!.Value;
            // Save
            _viewModel.SaveSettings();
            // Apply theme
            App.ApplyTheme(s);
            // Apply opacity immediately
            Opacity = s.WindowOpacity;
            // Topmost, opacity, hotkeys, quick paste bar and theme icon are pushed to the owner
            // only when it is a MainWindow; otherwise only this window's opacity changes.
            if (Owner is MainWindow mw)
            {
                mw.Topmost = s.AlwaysOnTop;
                mw.Opacity = s.WindowOpacity;
                mw.UpdateHotkeys();
                mw.UpdateQuickPasteBarState(false);
                mw.UpdateThemeIcon();
            }
            // Writes the same settings object through a fresh StorageService, in addition to the
            // view model's own save above.
            new StorageService().SaveSettings(s);
        }
        // Swallows the mouse wheel while a combobox dropdown is open
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the tunneling event handled means later wheel handling in the window is
            // skipped for as long as any combobox is open.
            if (IsAnyDropDownOpen(this))
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Depth-first walk of the visual tree that returns true at the first ComboBox whose
        /// dropdown is open. Closed comboboxes are searched further like any other element. It runs
        /// on every wheel tick, so its cost grows with the size of the tree.
        /// </summary>
        private bool IsAnyDropDownOpen(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ComboBox cb && cb.IsDropDownOpen)
                {
                    return true;
                }
                if (IsAnyDropDownOpen(child))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Marks the clicked button through its Tag and clears the Tag of all six nav buttons, then
        /// collapses all six panels and shows the one matching the button's name. A name matching
        /// none of the entries leaves every panel hidden, while the title still shows the derived
        /// text.
        /// </summary>
        private void OnNavButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // Returns before touching anything if a nav button is still unassigned, as during
            // InitializeComponent.
            if (NavGeneralButton == null || NavAppearanceButton == null || NavHotkeysButton == null ||
                NavBehaviorButton == null || NavStorageButton == null || NavLicenseButton == null) return;
            NavGeneralButton.Tag = null;
            NavAppearanceButton.Tag = null;
            NavHotkeysButton.Tag = null;
            NavBehaviorButton.Tag = null;
            NavStorageButton.Tag = null;
            NavLicenseButton.Tag = null;
            button.Tag = StringTable.StringEntry190();
            if (GeneralPanel == null || HotkeysPanel == null || DataPanel == null ||
                BehaviorPanel == null || LicensePanel == null || AboutPanel == null) return;
            GeneralPanel.Visibility = Visibility.Collapsed;
            HotkeysPanel.Visibility = Visibility.Collapsed;
            DataPanel.Visibility = Visibility.Collapsed;
            BehaviorPanel.Visibility = Visibility.Collapsed;
            LicensePanel.Visibility = Visibility.Collapsed;
            AboutPanel.Visibility = Visibility.Collapsed;
            // The section key is the button's Name with one substring replaced. It is both
            // displayed as the title and compared below, so renaming a nav button in XAML changes
            // which panel it opens.
            string section = (button.Name ?? StringTable.StringEntry20()).Replace(StringTable.StringEntry191(), StringTable.StringEntry20());
            if (SectionTitleText != null)
                SectionTitleText.Text = section;
            if (section == StringTable.StringEntry192())
            {
                GeneralPanel.Visibility = Visibility.Visible;
            }
            else if (section == StringTable.StringEntry193())
            {
                HotkeysPanel.Visibility = Visibility.Visible;
            }
            else if (section == StringTable.StringEntry194())
            {
                DataPanel.Visibility = Visibility.Visible;
            }
            else if (section == StringTable.StringEntry195())
            {
                BehaviorPanel.Visibility = Visibility.Visible;
            }
            else if (section == StringTable.StringEntry196())
            {
                LicensePanel.Visibility = Visibility.Visible;
                // The license panel is refreshed each time it is opened, which also restarts a
                // pending transfer check when one is cached.
                UpdateLicenseUI();
            }
            else if (section == StringTable.StringEntry197())
            {
                AboutPanel.Visibility = Visibility.Visible;
            }
        }
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held down, so other buttons and
            // releases are ignored; any exception it throws is swallowed.
            if (e.ChangedButton != MouseButton.Left || e.LeftButton != MouseButtonState.Pressed) return;
            try { DragMove(); }
            catch { }
        }
        private void OnHotkeyPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled first so the key press never inserts text into the box; the box only ever
            // shows the combination built below.
            e.Handled = true;
            if (sender is TextBox tb)
            {
                // Handle Escape/Backspace for reset
                if (e.Key == Key.Escape || e.Key == Key.Back)
                {
                    // Escape and Backspace set the box to a fixed entry and return without calling
                    // SaveSettings, so that value is written the next time any setting saves.
                    tb.Text = StringTable.StringEntry198();
                    return;
                }

                // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                // A press of a modifier alone leaves the text unchanged, so the box keeps waiting
                // for the non-modifier key.
                if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                    key == Key.LeftAlt || key == Key.RightAlt ||
                    key == Key.LeftShift || key == Key.RightShift) return;

                var mods = Keyboard.Modifiers;
                string hotkey = StringTable.StringEntry20();
                // Modifiers are always appended in the order Control, Alt, Shift, then the key's
                // enum name; Ctrl+Shift+V gives the Control part, the Shift part and "V". Digit
                // keys come out as names such as "D1", and the Windows key is never included.
                if (mods.HasFlag(ModifierKeys.Control)) hotkey += StringTable.StringEntry199();
                if (mods.HasFlag(ModifierKeys.Alt)) hotkey += StringTable.StringEntry200();
                if (mods.HasFlag(ModifierKeys.Shift)) hotkey += StringTable.StringEntry201();
                hotkey += key.ToString();
                tb.Text = hotkey;
                SaveSettings();
            }
        }
        private void OnClearAllClick(object sender, EventArgs e)
        {
            if (WpfMsgBox.Show(StringTable.StringEntry202(), StringTable.StringEntry203(), WpfMsgBoxBtn.YesNo, WpfMsgBoxImg.Warning)
                == WpfMsgBoxResult.Yes)
            {
                // LoadSettings runs afterwards mainly to refresh the count texts that ClearAll
                // changes.
                _viewModel.ClearAll();
                LoadSettings();
                if (sender is FrameworkElement button)
                    FlashToolTip(button, StringTable.StringEntry204(), (Brush)FindResource(StringTable.StringEntry135()));
            }
        }
        /// <summary>
        /// Shared by the checkboxes and comboboxes; each change saves the whole settings object,
        /// not only the control that changed.
        /// </summary>
        private void OnSettingChanged(object sender, RoutedEventArgs e) => SaveSettings();
        private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // OpacityValueText is checked because ValueChanged can fire during
            // InitializeComponent, before that field is assigned.
            if (_isLoading || OpacityValueText == null) return;
            // Same percentage rule as LoadSettings, so the label and the saved value agree.
            OpacityValueText.Text = $"{(int)(e.NewValue * 100)}{StringTable.StringEntry33()}";
            SaveSettings();
        }
        private void OnResetSettingsClick(object sender, EventArgs e)
        {
            if (WpfMsgBox.Show(StringTable.StringEntry206(), StringTable.StringEntry207(), WpfMsgBoxBtn.YesNo, WpfMsgBoxImg.Warning)
                == WpfMsgBoxResult.Yes)
            {
                _viewModel.ResetSettings();
                // LoadSettings clears _isLoading at its end, which is what lets the following
                // SaveSettings run instead of returning early.
                LoadSettings();
                SaveSettings(); // Trigger global shortcuts refresh and apply settings
                if (sender is FrameworkElement button)
                    FlashToolTip(button, StringTable.StringEntry208(), (Brush)FindResource(StringTable.StringEntry135()));
            }
        }
        private void OnResetAppClick(object sender, EventArgs e)
        {
            if (WpfMsgBox.Show(StringTable.StringEntry209(), StringTable.StringEntry210(), WpfMsgBoxBtn.YesNo, WpfMsgBoxImg.Error) == WpfMsgBoxResult.Yes)
            {
                // The order matters: reload the controls from the reset settings, then save them
                // so the theme, hotkeys and owner window follow.
                _viewModel.ResetTotalApp();
                LoadSettings();
                SaveSettings(); // Reset configuration UI
                WpfMsgBox.Show(StringTable.StringEntry211(), StringTable.StringEntry212(), WpfMsgBoxBtn.OK, WpfMsgBoxImg.Information);
            }
        }
        private void OnImportClick(object sender, EventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = StringTable.StringEntry213(),
            };
            // A cancelled dialog imports nothing and leaves the controls as they are.
            if (dialog.ShowDialog() == true)
            {
                _viewModel.ImportZip(dialog.FileName);
                LoadSettings();
                // Saving right after the reload pushes the imported settings onto the theme, the
                // hotkeys and the owner window.
                SaveSettings();
            }
        }
        private void OnExportClick(object sender, EventArgs e)
        {
            // The default name is three entries joined, with the current local time formatted in
            // the middle.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = StringTable.StringEntry213(),
                FileName = StringTable.StringEntry214()
                    + DateTime.Now.ToString(StringTable.StringEntry215())
                    + StringTable.StringEntry216(),
            };
            if (dialog.ShowDialog() == true)
            {
                _viewModel.ExportZip(dialog.FileName);
            }
        }
        /// <summary>
        /// Runs fire-and-forget as async void. It shows flashText as the tooltip and recolours the
        /// element for 1.5 seconds, then restores both. Only Control and TextBlock have their
        /// foreground changed; any other element gets just the tooltip.
        /// </summary>
        private async void FlashToolTip(FrameworkElement button, string flashText, Brush flashBrush)
        {
            // Capture the current value before overriding so the prior
            // tooltip is restored afterwards instead of null.
            string previousToolTip = button.ToolTip?.ToString() ?? StringTable.StringEntry20();
            Brush? originalForeground = null;
            if (button is Control ctrl)
                originalForeground = ctrl.Foreground;
            else if (button is TextBlock tb)
                originalForeground = tb.Foreground;
            button.ToolTip = flashText;
            if (button is Control btn2)
                btn2.Foreground = flashBrush;
            else if (button is TextBlock tb2)
                tb2.Foreground = flashBrush;
            await Task.Delay(1500);
            // A captured text that is null or empty clears the tooltip instead of setting an empty
            // one.
            button.ToolTip = string.IsNullOrEmpty(previousToolTip)
                ? null : previousToolTip;
            if (button is Control ctrl2 && originalForeground != null)
                ctrl2.Foreground = originalForeground;
            else if (button is TextBlock tb3 && originalForeground != null)
                tb3.Foreground = originalForeground;
        }
        /// <summary>
        /// Shows one of three states: licensed, trial expired, or trial running. The unlicensed
        /// states also show the activation form and resume any cached pending transfer. The whole
        /// body is wrapped in a catch, so an exception partway through leaves whatever was already
        /// updated on screen.
        /// </summary>
        private void UpdateLicenseUI()
        {
            try
            {
                LicenseStatus status = _licenseService.GetLicenseStatus();
                if (status.IsLicensed)
                {
                    LicensePlanText.Text = StringTable.StringEntry217() + status.Plan;
                    LicensePlanText.Foreground = SuccessBrush;
                    // A null LicenseType is replaced by a default entry before the comparison, and
                    // that comparison picks which of two kind labels is shown.
                    string licenseKind = (status.LicenseType ?? StringTable.StringEntry218()) == StringTable.StringEntry219()
                        ? StringTable.StringEntry221()
                        : StringTable.StringEntry220();
                    LicenseKeyPreviewText.Text = status.KeyPreview ?? StringTable.StringEntry20();
                    LicenseBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(13, 43, 24));
                    LicenseKeyPreviewText.Foreground = SuccessBrush;
                    LicenseBadgeBorder.Visibility = Visibility.Visible;
                    ActivateFormPanel.Visibility = Visibility.Collapsed;
                    ManageLicensePanel.Visibility = Visibility.Visible;
                    if (TrialProgressPanel != null)
                        TrialProgressPanel.Visibility = Visibility.Collapsed;
                    string details = licenseKind;
                    if (!string.IsNullOrEmpty(status.Email))
                        details = details + StringTable.StringEntry222() + status.Email;
                    // The kind, with the email when one is present, is appended to the plan text
                    // set above rather than replacing it.
                    LicensePlanText.Text += StringTable.StringEntry223() + details;
                }
                else
                {
                    TimeSpan remaining = status.TrialRemaining;
                    if (status.TrialExpired)
                    {
                        LicensePlanText.Text = StringTable.StringEntry224();
                        LicensePlanText.Foreground = DangerBrush;
                        LicenseKeyPreviewText.Text = StringTable.StringEntry225();
                        LicenseKeyPreviewText.Foreground = DangerBrush;
                        LicenseBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(59, 13, 13));
                        LicenseBadgeBorder.Visibility = Visibility.Visible;
                        if (TrialProgressPanel != null)
                        {
                            TrialProgressPanel.Visibility = Visibility.Visible;
                            TrialProgressBar.Value = 0;
                        }
                    }
                    else
                    {
                        LicensePlanText.Text = StringTable.StringEntry226();
                        LicensePlanText.Foreground = WarningBrush;
                        // Days are truncated and seconds are dropped. For example, 2 days 5 hours
                        // 30 minutes shows days, hours and minutes, while 5 hours 30 minutes,
                        // under one day, shows only hours and minutes.
                        LicenseKeyPreviewText.Text = remaining.TotalDays >= 1
                            ? $"{(int)remaining.TotalDays}{StringTable.StringEntry229()}{remaining.Hours}{StringTable.StringEntry227()}{remaining.Minutes}{StringTable.StringEntry228()}"
                            : $"{remaining.Hours}{StringTable.StringEntry227()}{remaining.Minutes}{StringTable.StringEntry228()}";
                        // FindResource throws on a missing key; catching here keeps the badge's
                        // previous brushes and lets the rest of the trial display continue.
                        try
                        {
                            LicenseKeyPreviewText.Foreground = (Brush)FindResource(StringTable.StringEntry17());
                            LicenseBadgeBorder.Background = (Brush)FindResource(StringTable.StringEntry230());
                        }
                        catch { }
                        LicenseBadgeBorder.Visibility = Visibility.Visible;
                        if (TrialProgressPanel != null)
                        {
                            TrialProgressPanel.Visibility = Visibility.Visible;
                            var trialService = new TrialService();
                            // A fresh TrialService supplies the percentage of the trial used; the
                            // expired branch pins the bar at 0 instead.
                            TrialProgressBar.Value = trialService.GetTrialPercentUsed();
                        }
                    }
                    ActivateFormPanel.Visibility = Visibility.Visible;
                    ManageLicensePanel.Visibility = Visibility.Collapsed;
                    // A cached pending transfer puts the window back into check-status mode, so a
                    // transfer requested in an earlier session can be completed.
                    PendingTransfer pending = _licenseService.ReadPendingTransferCache();
                    if (pending != null && LicenseKeyTextBox != null && LicenseEmailTextBox != null)
                    {
                        LicenseKeyTextBox.Text = pending.Key;
                        LicenseEmailTextBox.Text = pending.Email;
                        ShowFeedback(StringTable.StringEntry231(), WarningBrush);
                        ShowCheckTransferStatusButton();
                        // Not awaited. RefreshTransferStatusAsync catches its own errors, and its
                        // _isRefreshingTransfer guard makes a second call return at once while a
                        // check is running.
                        _ = RefreshTransferStatusAsync(pending.Key, pending.Email);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// A null or empty message hides the feedback line; any other message shows it in the given
        /// colour.
        /// </summary>
        private void ShowFeedback(string message, SolidColorBrush brush)
        {
            if (FeedbackText == null) return;
            FeedbackText.Text = message;
            FeedbackText.Foreground = brush;
            FeedbackText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// This method and ShowCheckTransferStatusButton toggle the same button between its two
        /// roles and set _awaitingTransfer to match. The flag is set even when the button is
        /// missing.
        /// </summary>
        private void ShowRequestTransferButton()
        {
            _awaitingTransfer = false;
            if (RequestTransferButton == null) return;
            RequestTransferButton.Content = StringTable.StringEntry232();
            RequestTransferButton.Visibility = Visibility.Visible;
        }
        private void ShowCheckTransferStatusButton()
        {
            _awaitingTransfer = true;
            if (RequestTransferButton == null) return;
            RequestTransferButton.Content = StringTable.StringEntry233();
            RequestTransferButton.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Clipboard access can throw when another process holds the clipboard; that failure is
        /// swallowed and no flash is shown.
        /// </summary>
        private void OnCopyMachineIdClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(LicenseService.GetMachineId());
                FlashToolTip(CopyMachineIdButton!, StringTable.StringEntry234(), SuccessBrush);
            }
            catch { }
        }
        /// <summary>
        /// Normalises the key to trimmed upper case and the email to trimmed lower case, and
        /// requires the email to contain an '@'. Both buttons are disabled while the service call
        /// runs. In transfer mode the same button checks transfer status, and a failure that points
        /// to the key being bound elsewhere drops the cached transfer and offers a new request.
        /// </summary>
        private async void OnActivateClick(object sender, RoutedEventArgs e)
        {
            string key = LicenseKeyTextBox?.Text?.Trim()?.ToUpper() ?? StringTable.StringEntry20();
            string email = LicenseEmailTextBox?.Text?.Trim()?.ToLower() ?? StringTable.StringEntry20();
            if (string.IsNullOrEmpty(key))
            {
                ShowFeedback(StringTable.StringEntry483(), WarningBrush);
                return;
            }
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                ShowFeedback(StringTable.StringEntry484(), WarningBrush);
                return;
            }

            // Disable button during validation
            ActivateButton!.IsEnabled = false;
            ActivateButton.Content = StringTable.StringEntry485();
            if (RequestTransferButton != null) RequestTransferButton.IsEnabled = false;
            ValidationResult result;
            // The mode flag decides between polling an existing transfer and a plain activation
            // with the same key and email.
            if (_awaitingTransfer)
                result = await _licenseService.RefreshTransferStatusAsync(key, email);
            else
                result = await _licenseService.ActivateLicenseAsync(key, email);
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = StringTable.StringEntry486();
            if (RequestTransferButton != null) RequestTransferButton.IsEnabled = true;
            if (result.Valid)
            {
                ShowFeedback(StringTable.StringEntry472(), SuccessBrush);
                // On success the cached transfer is removed before UpdateLicenseUI runs, so the
                // refresh does not restore the fields or start another check.
                _licenseService.DeletePendingTransferCache();
                UpdateLicenseUI();
                if (LicenseKeyTextBox != null) LicenseKeyTextBox.Text = StringTable.StringEntry20();
                if (LicenseEmailTextBox != null) LicenseEmailTextBox.Text = StringTable.StringEntry20();
                if (RequestTransferButton != null) RequestTransferButton.Visibility = Visibility.Collapsed;
            }
            else if (result.TransferPending)
            {
                ShowFeedback(StringTable.StringEntry473(), WarningBrush);
            }
            else
            {
                // If we are in transfer mode, automatically upgrade to the transfer prompt when keys are bound to other devices
                if (_awaitingTransfer &&
                    (result.CanRequestTransfer ||
                    result.Message.Contains(StringTable.StringEntry476(), StringComparison.OrdinalIgnoreCase) ||
                    result.Message.Contains(StringTable.StringEntry487(), StringComparison.OrdinalIgnoreCase) ||
                    result.Message.Contains(StringTable.StringEntry488(), StringComparison.OrdinalIgnoreCase) ||
                    result.Message.Contains(StringTable.StringEntry479(), StringComparison.OrdinalIgnoreCase) ||
                    result.Message.Contains(StringTable.StringEntry480(), StringComparison.OrdinalIgnoreCase)))
                {
                    ShowFeedback(StringTable.StringEntry481(), DangerBrush);
                    _licenseService.DeletePendingTransferCache();
                    ShowRequestTransferButton();
                }
                else if (result.CanRequestTransfer)
                {
                    ShowFeedback(StringTable.StringEntry482() + result.Message, DangerBrush);
                    ShowRequestTransferButton();
                }
                else
                {
                    ShowFeedback(StringTable.StringEntry482() + result.Message, DangerBrush);
                }
            }
        }
        /// <summary>
        /// The same button serves two roles. In check-status mode it defers to OnActivateClick,
        /// which then polls because _awaitingTransfer is still true. Otherwise it sends a transfer
        /// request, which requires a key and an email but does not check the '@'.
        /// </summary>
        private async void OnRequestTransferClick(object sender, RoutedEventArgs e)
        {
            if (_awaitingTransfer)
            {
                OnActivateClick(sender, e);
                return;
            }
            string key = LicenseKeyTextBox?.Text?.Trim()?.ToUpper() ?? StringTable.StringEntry20();
            string email = LicenseEmailTextBox?.Text?.Trim()?.ToLower() ?? StringTable.StringEntry20();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(email))
            {
                ShowFeedback(StringTable.StringEntry489(), WarningBrush);
                return;
            }
            if (RequestTransferButton != null)
            {
                RequestTransferButton.IsEnabled = false;
                RequestTransferButton.Content = StringTable.StringEntry490();
            }
            ActivateButton!.IsEnabled = false;
            var result = await _licenseService.RequestTransferAsync(key, email);
            if (RequestTransferButton != null) RequestTransferButton.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            // Both Valid and TransferRequestSubmitted must hold before the window switches into
            // check-status mode.
            if (result.Valid && result.TransferRequestSubmitted)
            {
                ShowFeedback(StringTable.StringEntry491(), SuccessBrush);
                ShowCheckTransferStatusButton();
            }
            else
            {
                ShowFeedback(StringTable.StringEntry482() + result.Message, DangerBrush);
            }
        }
        /// <summary>
        /// The muted message is shown after UpdateLicenseUI, so it replaces any feedback that the
        /// refresh itself set.
        /// </summary>
        private void OnDeactivateClick(object sender, RoutedEventArgs e)
        {
            if (WpfMsgBox.Show(StringTable.StringEntry235(), StringTable.StringEntry236(), WpfMsgBoxBtn.YesNo, WpfMsgBoxImg.Warning) == WpfMsgBoxResult.Yes)
            {
                _licenseService.DeactivateLicense();
                UpdateLicenseUI();
                ShowFeedback(StringTable.StringEntry237(), MutedBrush);
            }
        }
        /// <summary>
        /// Polls the service for the state of a pending transfer. Success clears the cache and the
        /// fields; a still-pending transfer shows a warning; a result that points to a new request
        /// drops the cache and switches back to request mode. Any exception is swallowed, and
        /// finally always clears the guard and re-enables both buttons.
        /// </summary>
        private async Task RefreshTransferStatusAsync(string key, string email)
        {
            if (_isRefreshingTransfer) return;
            _isRefreshingTransfer = true;
            try
            {
                try
                {
                    ShowFeedback(StringTable.StringEntry471(), WarningBrush);
                    if (ActivateButton != null) ActivateButton.IsEnabled = false;
                    if (RequestTransferButton != null) RequestTransferButton.IsEnabled = false;
                    var result = await _licenseService.RefreshTransferStatusAsync(key, email);
                    if (result.Valid)
                    {
                        ShowFeedback(StringTable.StringEntry472(), SuccessBrush);
                        _licenseService.DeletePendingTransferCache();
                        UpdateLicenseUI();
                        if (LicenseKeyTextBox != null) LicenseKeyTextBox.Text = StringTable.StringEntry20();
                        if (LicenseEmailTextBox != null) LicenseEmailTextBox.Text = StringTable.StringEntry20();
                        if (RequestTransferButton != null) RequestTransferButton.Visibility = Visibility.Collapsed;
                    }
                    else if (result.TransferPending)
                    {
                        ShowFeedback(StringTable.StringEntry473(), WarningBrush);
                    }
                    else
                    {
                        // The message is lowered, then matched case-insensitively against the
                        // listed fragments. A null Message throws here, and the inner catch
                        // absorbs it.
                        string msgLower = result.Message.ToLower();
                        bool hasTransferPrompt =
                            result.CanRequestTransfer ||
                            msgLower.Contains(StringTable.StringEntry474(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry475(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry476(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry477(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry478(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry479(), StringComparison.OrdinalIgnoreCase) ||
                            msgLower.Contains(StringTable.StringEntry480(), StringComparison.OrdinalIgnoreCase);
                        if (hasTransferPrompt)
                        {
                            ShowFeedback(StringTable.StringEntry481(), DangerBrush);
                            _licenseService.DeletePendingTransferCache();
                            ShowRequestTransferButton();
                        }
                        else
                        {
                            ShowFeedback(StringTable.StringEntry482() + result.Message, DangerBrush);
                        }
                    }
                }
                catch { }
            }
            finally
            {
                _isRefreshingTransfer = false;
                if (ActivateButton != null) ActivateButton.IsEnabled = true;
                if (RequestTransferButton != null) RequestTransferButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// Shows a busy status, runs the cleanup on a worker thread, shows a done status, then
        /// clears it after 3 seconds. An exception from the worker surfaces at the await and
        /// switches the text to an error entry instead.
        /// </summary>
        private async void OnCleanupClick(object sender, RoutedEventArgs e)
        {
            try
            {
                ActivationStatusText!.Text = StringTable.StringEntry492();
                ActivationStatusText.Foreground = (Brush)FindResource(StringTable.StringEntry17());

                // Run the cleanup in the background to keep the window responsive.
                await Task.Run(CleanupOrphanedImages);
                ActivationStatusText.Text = StringTable.StringEntry493();
                ActivationStatusText.Foreground = (Brush)FindResource(StringTable.StringEntry135());

                // Automatically clear status after 3 seconds
                await Task.Delay(3000);
                // Checked again because the window may have been closed during the three-second
                // wait.
                if (ActivationStatusText != null)
                {
                    ActivationStatusText.Text = StringTable.StringEntry20();
                }
            }
            catch (Exception)
            {
                if (ActivationStatusText != null)
                {
                    ActivationStatusText.Text = StringTable.StringEntry140();
                    ActivationStatusText.Foreground = (Brush)FindResource(StringTable.StringEntry8());
                }
            }
        }
        /// <summary>
        /// Runs on a thread pool thread, started by OnCleanupClick. It first optimises the
        /// database, then deletes files in the preview image folder that no history item refers to.
        /// </summary>
        private void CleanupOrphanedImages()
        {
            _viewModel.OptimizeDatabase();
            // Delete orphaned images (not in database)
            string PreviewImagesDir = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringEntry24(), StringTable.StringEntry25());
            if (System.IO.Directory.Exists(PreviewImagesDir))
            {
                // File names are compared in lower case, since paths on Windows ignore case; a
                // file in the folder is deleted only when no history item refers to that name.
                // The history list belongs to the UI thread, so its names are read there.
                var existingImages = Dispatcher.Invoke(() => _viewModel.AllItems
                    .Where(item => !string.IsNullOrEmpty(item.ImagePath))
                    .Select(item => System.IO.Path.GetFileName(item.ImagePath).ToLower())
                    .ToHashSet());
                // Only files directly in the folder are scanned, not subfolders. Only the file
                // name is compared, not the directory, so an item pointing to "A.PNG" anywhere
                // keeps "a.png" here, while an unreferenced "b.png" is deleted.
                foreach (var file in System.IO.Directory.GetFiles(PreviewImagesDir))
                {
                    string fileName = System.IO.Path.GetFileName(file).ToLower();
                    if (!existingImages.Contains(fileName))
                    {
                        // A file that cannot be deleted, such as one locked by another process, is
                        // skipped and the loop moves on to the next file.
                        try { System.IO.File.Delete(file); } catch { }
                    }
                }
            }
        }
    }
}
