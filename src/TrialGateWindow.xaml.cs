/*
 * Shows a modal lock screen where the user activates a license by key and email or, when the
 * service allows it, submits a transfer request and later re-checks it. The constructor picks
 * colors and copy by lock reason, then restores any cached pending transfer so the window opens in
 * the pending-activation step and re-checks its status once loaded. OnActivate, OnRequestTransfer
 * and RefreshStatusAsync each call LicenseService and route the outcome through ShowStatus and the
 * button helpers. The pending-step flags are set together by SwitchToPendingActivationUi and
 * cleared together on the rejection paths. On success or quit the window fades out, then closes
 * with DialogResult true or false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Strings;
using ClipboardPro.Services;

namespace ClipboardPro.Views
{
    public partial class TrialGateWindow : Window
  {
      /// <summary>
      /// One LicenseService instance serves every activation, transfer and cache call from this
      /// window, and it is created before InitializeComponent.
      /// </summary>
      private readonly LicenseService _license;
      private bool _pendingActivationFlow;
      /// <summary>
      /// While true, the primary action re-checks a submitted transfer instead of activating anew.
      /// OnRequestTransfer hands off to OnActivate, and SetLoading also drives the secondary
      /// button.
      /// </summary>
      private bool _isPendingActivationStep;

      private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(34,197,94)); // #22c55e
      private static readonly SolidColorBrush DangerBrush  = new(Color.FromRgb(239,68,68));
      private static readonly SolidColorBrush WarningBrush = new(Color.FromRgb(251,191,36));
      private static readonly SolidColorBrush MutedBrush   = new(Color.FromRgb(148,163,184));
      /// <summary>
      /// Each copy tuple holds two gradient colors, a glow color at alpha 0x33, and the title,
      /// subtitle and body text. ApplyReasonThemeAndCopy picks one per lock reason.
      /// </summary>
      private static readonly (Color C1, Color C2, Color Glow, string Title, string Sub, string Info) TrialCopy =
          (Color.FromRgb(13,7,42),   Color.FromRgb(6,20,40),   Color.FromArgb(0x33,56,189,248),
           StringTable.StringEntry274(),
           StringTable.StringEntry275(),
           StringTable.StringEntry276());
      private static readonly (Color C1, Color C2, Color Glow, string Title, string Sub, string Info) RevokedCopy =
          (Color.FromRgb(42,6,6),    Color.FromRgb(24,4,4),    Color.FromArgb(0x33,239,68,68),
           StringTable.StringEntry277(),
           StringTable.StringEntry278(),
           StringTable.StringEntry279());
      private static readonly (Color C1, Color C2, Color Glow, string Title, string Sub, string Info) OfflineExpiredCopy =
          (Color.FromRgb(26,20,0),   Color.FromRgb(12,16,8),   Color.FromArgb(0x33,251,191,36),
           StringTable.StringEntry280(),
           StringTable.StringEntry281(),
           StringTable.StringEntry282());

      /// <summary>
      /// The default reason gives the trial look. Opacity starts at 0 so that the fade-in in the
      /// Loaded handler is the first thing seen.
      /// </summary>
      public TrialGateWindow(App.LockReason reason = App.LockReason.TrialExpired)
      {
          _license = new LicenseService();
          InitializeComponent();
          Opacity = 0;
          ApplyReasonThemeAndCopy(reason);
          // The cache is read once here and captured by the Loaded handler. The fields are filled
          // synchronously below, while the network re-check waits until the window is shown.
          var pending = _license.ReadPendingTransferCache();
          Loaded += async (_, _) =>
          {
              AnimateIn();
              // Key and email must both be non-empty; a cache missing either is treated as having
              // no pending transfer.
              if (pending != null && !string.IsNullOrEmpty(pending.Key) && !string.IsNullOrEmpty(pending.Email))
              {
                  await RefreshStatusAsync(pending.Key, pending.Email);
              }
          };
          if (pending != null && !string.IsNullOrEmpty(pending.Key) && !string.IsNullOrEmpty(pending.Email))
          {
              keyTextBox.Text = pending.Key;
              emailTextBox.Text = pending.Email;
              SwitchToPendingActivationUi();
              ShowStatus(StringTable.StringEntry264(), WarningBrush);
          }
      }

      private void ApplyReasonThemeAndCopy(App.LockReason reason)
      {
          // Any reason other than Revoked or OfflineExpired falls back to the trial copy.
          var c = reason switch
          {
              App.LockReason.Revoked => RevokedCopy,
              App.LockReason.OfflineExpired => OfflineExpiredCopy,
              _ => TrialCopy,
          };
          gradientStart.Color = c.C1;
          gradientEnd.Color = c.C2;
          accentBrush.Color = c.Glow;
          titleText.Text = c.Title;
          subtitleText.Text = c.Sub;
          bodyText.Text = c.Info;
          // Only the revoked case also recolors the drag border, using the warning brush.
          if (reason == App.LockReason.Revoked)
              dragBorder.BorderBrush = WarningBrush;
      }

      // ── Animations ────────────────────────────────────────────────
      private void AnimateIn()
      {
          var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
          BeginAnimation(OpacityProperty, fadeIn);
      }

      private void AnimateOut(Action onDone)
      {
          var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
          // Completed fires after the 160 ms fade, so the close callback runs only once the window
          // is fully transparent.
          fadeOut.Completed += (_, _) => onDone();
          BeginAnimation(OpacityProperty, fadeOut);
      }

      // ── Events ────────────────────────────────────────────────────
      private void OnDragTitleBar(object s, MouseButtonEventArgs e)
      {
          if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed)
              return;
          // DragMove throws if the left button is already released by the time it runs, and the
          // empty catch keeps a quick click from surfacing that.
          try { DragMove(); } catch { }
      }

      private void OnMinimize(object s, RoutedEventArgs e)
          => WindowState = WindowState.Minimized;

      private void OnQuit(object s, RoutedEventArgs e)
          => AnimateOut(OnQuitConfirmed);

      private void OnRequestLinkNavigate(object s, System.Windows.Navigation.RequestNavigateEventArgs e)
      {
          try
          {
              // UseShellExecute = true lets the shell open the URI in its default handler instead
              // of treating it as a file to execute.
              System.Diagnostics.Process.Start(
                  new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                  { UseShellExecute = true });
          }
          catch { }
          // Handled is set even when launching failed, so no further handling of the navigation
          // happens.
          e.Handled = true;
      }

      private void OnKeyBoxKeyDown(object s, KeyEventArgs e)
      {
          if (e.Key == Key.Enter)
              emailTextBox.Focus();
      }

      private void OnEmailBoxKeyDown(object s, KeyEventArgs e)
      {
          // Enter in the email box behaves like pressing the primary button, with that button
          // passed as sender.
          if (e.Key == Key.Enter)
              OnActivate(primaryButton, new RoutedEventArgs());
      }

      private async void OnActivate(object s, RoutedEventArgs e)
      {
          var key   = keyTextBox.Text.Trim().ToUpper();
          var email = emailTextBox.Text.Trim().ToLower();

          if (string.IsNullOrEmpty(key))
          {
              ShowStatus(StringTable.StringEntry483(), WarningBrush);
              return;
          }
          // This is only a loose shape check: any text containing both '@' and '.' passes, so
          // "a@b." is accepted.
          if (string.IsNullOrEmpty(email) || !email.Contains('@') || !email.Contains('.'))
          {
              ShowStatus(StringTable.StringEntry484(), WarningBrush);
              return;
          }

          SetLoading(true);
          // In the pending step the call re-checks the earlier transfer request; otherwise it
          // attempts a fresh activation.
          var result = _isPendingActivationStep
              ? await _license.RefreshTransferStatusAsync(key, email)
              : await _license.ActivateLicenseAsync(key, email);
          SetLoading(false);

          if (result.Valid)
          {
              ShowStatus(StringTable.StringEntry496(), SuccessBrush);
              _license.DeletePendingTransferCache();
              // A 1.4 s timer keeps the success message visible before the fade-out. It stops
              // itself on the first tick, so it fires once.
              var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(1400) };
              timer.Tick += (_, _) => { timer.Stop(); AnimateOut(OnStartClicked); };
              timer.Start();
          }
          else if (result.TransferPending)
          {
              ShowStatus(StringTable.StringEntry497(), WarningBrush);
          }
          else if (result.CanRequestTransfer && !_isPendingActivationStep)
          {
              // A transfer-eligible failure reveals the request button only outside the pending
              // step; during the pending step the next branch handles it.
              ShowStatus(StringTable.StringEntry482() + result.Message, DangerBrush);
              SwitchToRequestAccessUi();
          }
          else if (ShouldOfferTransferRequest(result) && _isPendingActivationStep)
          {
              // A rejected pending re-check drops the cached transfer and both flags. It then
              // gives the secondary button the label and style that SwitchToRequestAccessUi uses,
              // so a new request can be submitted.
              ShowStatus(StringTable.StringEntry481(), DangerBrush);
              _license.DeletePendingTransferCache();
              _pendingActivationFlow = false;
              _isPendingActivationStep = false;
              secondaryButton.Content = StringTable.StringEntry269();
              secondaryButton.Style = (Style)FindResource(StringTable.StringEntry271());
          }
          else
          {
              ShowStatus(StringTable.StringEntry482() + result.Message, DangerBrush);
          }
      }

      /// <summary>
      /// Returns true when the service flags transfer eligibility or the message contains any of
      /// seven marker strings. Matching is case-insensitive, and RefreshStatusAsync repeats the
      /// same test inline.
      /// </summary>
      private bool ShouldOfferTransferRequest(ValidationResult result)
      {
          var msg = result.Message.ToLower();
          return result.CanRequestTransfer
              || msg.Contains(StringTable.StringEntry474(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry475(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry476(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry477(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry478(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry479(), StringComparison.OrdinalIgnoreCase)
              || msg.Contains(StringTable.StringEntry480(), StringComparison.OrdinalIgnoreCase);
      }

      private async void OnRequestTransfer(object s, RoutedEventArgs e)
      {
          // In the pending step the secondary button acts as a status re-check. It defers to
          // OnActivate, which takes the refresh path because the flag is still set.
          if (_isPendingActivationStep)
          {
              OnActivate(s, e);
              return;
          }

          var key   = keyTextBox.Text.Trim().ToUpper();
          var email = emailTextBox.Text.Trim().ToLower();

          // Unlike OnActivate, this path checks only for empty fields, not for email shape.
          if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(email))
          {
              ShowStatus(StringTable.StringEntry498(), WarningBrush);
              return;
          }

          SetTransferLoading(true);
          var result = await _license.RequestTransferAsync(key, email);
          SetTransferLoading(false);

          // Valid and TransferRequestSubmitted must both be true before the window moves to the
          // pending step; any other combination shows the failure text.
          if (result.Valid && result.TransferRequestSubmitted)
          {
              ShowStatus(StringTable.StringEntry499(), SuccessBrush);
              SwitchToPendingActivationUi();
          }
          else
          {
              ShowStatus(StringTable.StringEntry482() + result.Message, DangerBrush);
          }
      }

      // ── UI helpers ────────────────────────────────────────────────
      private void ShowStatus(string msg, SolidColorBrush color)
      {
          statusText.Text       = msg;
          statusText.Foreground = color;
      }

      private void SetLoading(bool loading)
      {
          // The primary button is disabled while a call is in flight, so repeated Enter presses or
          // clicks cannot start a second request.
          primaryButton.IsEnabled = !loading;
          primaryButton.Content   = loading ? StringTable.StringEntry266() : StringTable.StringEntry265();
          // The secondary button is touched only in the pending step, because there it triggers
          // the same re-check.
          if (_isPendingActivationStep)
          {
              secondaryButton.IsEnabled = !loading;
              secondaryButton.Content = loading ? StringTable.StringEntry268() : StringTable.StringEntry267();
          }
      }

      /// <summary>
      /// Used only by OnRequestTransfer. It disables the primary button too, so an activation
      /// cannot start during the request, and it restores the request label afterwards.
      /// </summary>
      private void SetTransferLoading(bool loading)
      {
          secondaryButton.IsEnabled = !loading;
          secondaryButton.Content = loading ? StringTable.StringEntry270() : StringTable.StringEntry269();
          primaryButton.IsEnabled = !loading;
      }

      private void SwitchToRequestAccessUi()
      {
          // Clearing the flag makes the secondary button send a transfer request rather than a
          // re-check.
          _isPendingActivationStep = false;
          secondaryButton.Style = (Style)FindResource(StringTable.StringEntry271());
          secondaryButton.Content = StringTable.StringEntry269();
          secondaryButton.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Sets both flags and restyles the secondary button as the re-check action. Callers fill the
      /// fields first so that a later click sends the restored values.
      /// </summary>
      private void SwitchToPendingActivationUi()
      {
          _pendingActivationFlow = true;
          _isPendingActivationStep = true;
          secondaryButton.Style = (Style)FindResource(StringTable.StringEntry272());
          secondaryButton.Content = StringTable.StringEntry267();
          secondaryButton.Visibility = Visibility.Visible;
      }

      /// <summary>
      /// Runs once after load for a cached pending transfer. It mirrors OnActivate's pending-step
      /// branches but first shows a checking message.
      /// </summary>
      private async Task RefreshStatusAsync(string key, string email)
      {
          SetLoading(true);
          ShowStatus(StringTable.StringEntry471(), WarningBrush);
          var result = await _license.RefreshTransferStatusAsync(key, email);
          SetLoading(false);

          if (result.Valid)
          {
              ShowStatus(StringTable.StringEntry496(), SuccessBrush);
              _license.DeletePendingTransferCache();
              var timer = new System.Windows.Threading.DispatcherTimer
                  { Interval = TimeSpan.FromMilliseconds(1400) };
              timer.Tick += (_, _) => { timer.Stop(); AnimateOut(OnStartClicked); };
              timer.Start();
              return;
          }

          if (result.TransferPending)
          {
              ShowStatus(StringTable.StringEntry497(), WarningBrush);
              return;
          }

          var msg = result.Message.ToLower();
          // This is the same test as ShouldOfferTransferRequest. On a match the cache and flags
          // are cleared; otherwise the pending UI stays as it is for another try.
          bool obstruct = result.CanRequestTransfer ||
                          msg.Contains(StringTable.StringEntry474(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry475(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry476(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry477(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry478(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry479(), StringComparison.OrdinalIgnoreCase) ||
                          msg.Contains(StringTable.StringEntry480(), StringComparison.OrdinalIgnoreCase);
          if (obstruct)
          {
              ShowStatus(StringTable.StringEntry481(), DangerBrush);
              _license.DeletePendingTransferCache();
              _pendingActivationFlow = false;
              _isPendingActivationStep = false;
              secondaryButton.Content = StringTable.StringEntry269();
              secondaryButton.Style = (Style)FindResource(StringTable.StringEntry271());
          }
          else
          {
              ShowStatus(StringTable.StringEntry482() + result.Message, DangerBrush);
          }
      }

      /// <summary>
      /// Dispatcher.Invoke runs the close on the UI thread. DialogResult false reports a quit to
      /// the caller, while OnStartClicked reports success with true.
      /// </summary>
      private void OnQuitConfirmed()   { Dispatcher.Invoke(() => { DialogResult = false; Close(); }); }
      private void OnStartClicked()    { Dispatcher.Invoke(() => { DialogResult = true;  Close(); }); }
  }
}
