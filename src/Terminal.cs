/*
 * Drives a phone page that shows a terminal drawing surface and feeds it touch, on-screen keyboard
 * and text-box input. The Mode property is the hub: every assignment runs UpdateForMode, which
 * picks supported orientations, panel visibility, the application bar and input focus, and most
 * tap, back-key and button handlers only set Mode. Layout changes flow through UpdateSizes, which
 * converts the surface size to physical pixels and debounces new render resolutions with a 50 ms
 * timer, while a three-second repaint burst follows orientation changes. Static members share
 * connection, masking and repaint state with outside callers through the page held in
 * _activeInstance.
 */
using Microsoft.Phone.Controls;
using Obralio.PuTTY.Annotations;
using Obralio.PuTTY.Controls.Keys;
using Obralio.PuTTY.Editors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Obralio.PuTTYComp;
using Obralio.PuTTY.Helpers;

namespace Obralio.PuTTY
{
	[UsedImplicitly]
	public partial class Terminal
	{
		/// <summary>
		/// Width in pixels that the side bar shows while collapsed; UpdateForMode resets the bar to
		/// this width and the close storyboard animates back to it.
		/// </summary>
		private const double HorzAppBarOverhang = 49;
		/// <summary>
		/// Width given to the OverhangAllowance grid column in landscape while the side bar is
		/// visible, so layout reserves space under the overhanging bar.
		/// </summary>
		private const double HorzAppBarOverhangAllowance = 29;

		/// <summary>
		/// Lines scrolled per pixel of vertical drag; for example a 40 px drag moves 40 * 0.075 = 3
		/// lines.
		/// </summary>
		private const double ScrollScale = 0.075;
		private readonly TerminalComponent _terminal;
		private bool _terminalConnected;
		/// <summary>
		/// Most recently constructed page; static members reach the live page through it and do
		/// nothing, or only store state, when it is null.
		/// </summary>
		private static Terminal _activeInstance;
        private System.Windows.Threading.DispatcherTimer _highPaintTimer;
        private DateTime _highPaintExpiry;
		
        /// <summary>
        /// Static so the values survive while no page exists and are applied when the next page is
        /// built or shown.
        /// </summary>
        private static bool _isConnected, _isMasked;
        private readonly ApplicationBar _applicationBar;
        private readonly ApplicationBar _appPasteBar;
        private readonly ApplicationBarMenuItem _appBtnOpenUrl;
		private TerminalMode _mode;

		private double _keyboardHeight;
		/// <summary>
		/// Resolution waiting for the resize timer; compared with new size hints so a pending
		/// change is not restarted needlessly.
		/// </summary>
		private Windows.Foundation.Size _nextRenderResolution;
		private readonly System.Windows.Threading.DispatcherTimer _resizeTimer;
		/// <summary>
		/// The first valid size is applied at once, without the dimmed debounce used for later
		/// changes.
		/// </summary>
		private bool _firstResize = true;
		/// <summary>
		/// Fractional scroll left over between drag deltas, so slow drags still add up to whole
		/// lines.
		/// </summary>
		private double _currentScroll;
		/// <summary>
		/// Font size when the current gesture started; pinch scaling is always relative to it, not
		/// to the last delta.
		/// </summary>
		private int _startFontSize;
		/// <summary>
		/// Both storyboards are built lazily by CheckStoryboards, because the open width is only
		/// known after layout.
		/// </summary>
		private Storyboard _horzAppBarStoryboardOpen;
		private Storyboard _horzAppBarStoryboardClose;

        public Terminal()
        {
            InitializeComponent();
            Keyboard.SendFunctionKey += Keyboard_SendFunctionKey;

            // Registered before the Unloaded handler so that handler clears the static reference
            // only if no newer page has replaced it.
            _activeInstance = this;
            _terminal = new TerminalComponent();
            _terminal.SizesChanged += TerminalOnSizesChanged;
            Unloaded += (sender, args) =>
            {
                    if (_activeInstance == this)
                            _activeInstance = null;
            };
            // IsConnected may have been set before this page existed, so the blocker starts from
            // the stored static value.
            Blocker.Visibility = IsConnected ? Visibility.Collapsed : Visibility.Visible;

            // Keyboard layout
            List<Keyboard.LayoutEntry> layouts = Keyboard.Layouts;
            foreach (Keyboard.LayoutEntry entry in layouts)
                KeyboardLayout.AddListItem(entry.Name, -1);
            KeyboardLayout.SelectItem(0);

            // Stored keyboard settings
            var isoSettings = IsolatedStorageSettings.ApplicationSettings;
            bool setting;
            KeyboardSoundSwitch.IsChecked =
                KeyButton.EnableSounds =
                    isoSettings.TryGetValue("KeySounds", out setting) ? setting : true;
            TallKeysSwitch.IsChecked =
                    isoSettings.TryGetValue("TallKeys", out setting) ? setting : false;

            // Text selection, paste and links
            _applicationBar = new ApplicationBar();
            _applicationBar.IsMenuEnabled = true;
            _applicationBar.Mode = ApplicationBarMode.Minimized;
            var appBtnSelect = new ApplicationBarMenuItem("select text");
            appBtnSelect.Click += (sender, args) => BtnSelect_OnClick(sender, null);
            _applicationBar.MenuItems.Add(appBtnSelect);
            var   appBtnPaste = new ApplicationBarMenuItem("paste");
            appBtnPaste.Click += (sender, args) => BtnPaste_OnClick(sender, null);
            _applicationBar.MenuItems.Add(appBtnPaste);
            _appBtnOpenUrl = new ApplicationBarMenuItem("open url");
            _appBtnOpenUrl.Click += (sender, args) => BtnOpenUrl_OnClick(sender, null);
            _applicationBar.MenuItems.Add(_appBtnOpenUrl);
            // Each time the bar opens or closes, "open url" is enabled only if the copied data
            // contains at least one link.
            _applicationBar.StateChanged += (sender, args) => _appBtnOpenUrl.IsEnabled = PuTTYInterop.ReadCopiedData(true).ExtractUris().Any();

            _appPasteBar = new ApplicationBar();
            var appBtnPasteSend = new ApplicationBarIconButton(new Uri("/Assets/appbar/check.png", UriKind.Relative));
            appBtnPasteSend.Text = "paste";
            appBtnPasteSend.Click += donePaste_Click;
            _appPasteBar.Buttons.Add(appBtnPasteSend);

            // Resizing
            _resizeTimer = new System.Windows.Threading.DispatcherTimer();
            _resizeTimer.Tick += ResizeTimerOnTick;
            // 50 ms debounce: UpdateSizes restarts this timer on every size change, so the
            // resolution is applied only after sizes stop changing.
            _resizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            // Applies a mask request made through MaskNextInput while no page was active.
            if (_isMasked) MaskInput(_isMasked);
        }

        private void TerminalOnSizesChanged(int fontHeight, int columns, int rows)
        {
                // Columns and rows come first in the tip; a 16 px font with 80 columns and 24 rows
                // shows "80x24 @ 16px".
                var text = string.Format("{1}x{2} @ {0}px", fontHeight, columns, rows);
                // The tip animation runs only when the text differs, so repeated notifications
                // with the same sizes do not flash it again.
                if (SizeTip.Text != text)
                {
                        SizeTip.Text = text;
                        ShowSizeTip.Begin();
                }
        }

        private void donePaste_Click(Object sender, EventArgs e)
        {

                // An empty paste sends nothing but still leaves paste mode.
                if(!String.IsNullOrEmpty(this.PasteBox.Text))
                {
                        PuTTYInterop.SendString(this.PasteBox.Text, false);
                }
                this.Mode = TerminalMode.Normal;
        }

        public enum TerminalMode
        {
            Normal,
            KeyboardSettings,
            SelectingText,
            Pasting,
            SelectingUri
        }

        /// <summary>
        /// The setter re-runs UpdateForMode even when the value is unchanged, so assigning the
        /// current mode refreshes the layout after an orientation change.
        /// </summary>
        public TerminalMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                UpdateForMode();
            }
        }

        private static Visibility VisibleIf(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateForMode()
        {
            // Pasting and SelectingUri have no case here; SelectingUri keeps the orientations
            // already set, and Pasting is handled at the end of the method.
            switch (Mode)
            {
                case TerminalMode.Normal:
                    SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
                    break;

                case TerminalMode.KeyboardSettings:
                    SupportedOrientations = SupportedPageOrientation.Landscape;
                    break;

                case TerminalMode.SelectingText:
                    // Locks the page to whatever orientation it is in, so the screen does not
                    // rotate while the user drags a selection.
                    SupportedOrientations = SupportCurrentOrientation();
                    break;
            }

            // Hardware key capture is only wanted in Normal mode; other modes have their own text
            // boxes or controls.
            Keyboard.CaptureEnabled = Mode == TerminalMode.Normal;

            // Collapses the side bar to its overhang width, closing it if it was opened.
            HorzAppBar.Width = HorzAppBarOverhang;
            var isLandscape = !IsPortrait;

            DrawingSurface.Visibility = VisibleIf(Mode != TerminalMode.Pasting);
            Keyboard.Visibility = VisibleIf(isLandscape && (Mode == TerminalMode.Normal || Mode == TerminalMode.KeyboardSettings || Mode == TerminalMode.SelectingUri));
            HorzAppBar.Visibility = VisibleIf(isLandscape && (Mode == TerminalMode.Normal || Mode == TerminalMode.SelectingUri || Mode == TerminalMode.KeyboardSettings));
            InputPanel.Visibility = VisibleIf(IsPortrait && Mode == TerminalMode.Normal);

            // The paste bar wins in Pasting mode; otherwise the menu bar appears only in portrait
            // Normal mode, and landscape uses the side bar instead.
            ApplicationBar = Mode == TerminalMode.Pasting ? _appPasteBar : IsPortrait && Mode == TerminalMode.Normal ? _applicationBar : null;

            KeyboardSettingsOverlay.Visibility = VisibleIf(Mode == TerminalMode.KeyboardSettings);
            SelectionPanel.Visibility = VisibleIf(Mode == TerminalMode.SelectingText);
            SelectionStack.Orientation = IsPortrait ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
            SelectionStack.HorizontalAlignment = IsPortrait ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;

            PastePanel.Visibility = VisibleIf(Mode == TerminalMode.Pasting);
            UriContainer.Visibility = VisibleIf(Mode == TerminalMode.SelectingUri);

            // Evaluated after HorzAppBar.Visibility is set above, so the column reserve follows
            // the bar visibility for the current mode.
            OverhangAllowance.Width = new GridLength(IsPortrait || HorzAppBar.Visibility == Visibility.Collapsed ? 0 : HorzAppBarOverhangAllowance, GridUnitType.Pixel);

            // Focusing the input box in portrait brings up the software keyboard; the masked state
            // decides whether the password box or the plain box gets it.
            if (IsPortrait && IsConnected && InputPanel.Visibility == Visibility.Visible)
            {
                if (_isMasked)
                    PassInput.Focus();
                else
                    TxtInput.Focus();
            }

            // Done last so the paste box gets focus after every visibility change above and the
            // page may rotate while pasting.
            if (Mode == TerminalMode.Pasting)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
                PasteBox.Focus();
            }
        }

		/// <summary>
		/// Tests the Portrait flag bit, so the PortraitUp and PortraitDown values both count as
		/// portrait.
		/// </summary>
		private bool IsPortrait => (Orientation & PageOrientation.Portrait) == PageOrientation.Portrait;

		private SupportedPageOrientation SupportCurrentOrientation()
        {
            return IsPortrait ? SupportedPageOrientation.Portrait : SupportedPageOrientation.Landscape;
        }
        
        /// <summary>
        /// Static because connection state is set from outside the page and may arrive while no
        /// page is active; the flag is stored either way.
        /// </summary>
        public static bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                var instance = _activeInstance;
                if (instance != null)
                {
                        // The setter may be called from a non-UI thread, so the blocker is updated
                        // through the dispatcher, on the page that was active when it was set.
                        instance.Dispatcher.BeginInvoke(() =>
                                instance.Blocker.Visibility = _isConnected ? Visibility.Collapsed : Visibility.Visible
                        );
                }
            }
        }

        /// <summary>
        /// Lets outside code request a repaint; does nothing when no page is active.
        /// </summary>
        public static void Invalidate()
        {
                if (_activeInstance != null)
                        _activeInstance._terminal.Invalidate();
        }

        /// <summary>
        /// Repaints every 10 ms for three seconds after the most recent call; calling again while
        /// running only pushes the expiry forward.
        /// </summary>
        private void StartHighPaintTimer()
        {
                if (_highPaintTimer == null)
                {
	                _highPaintTimer = new System.Windows.Threading.DispatcherTimer
	                {
		                Interval = new TimeSpan(0, 0, 0, 0, 10)
	                };
	                _highPaintTimer.Tick += _highPaintTimer_Tick;
                }
                if (!_highPaintTimer.IsEnabled)
                        _highPaintTimer.Start();
                _highPaintExpiry = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// Stops only after the expiry, so the last repaint happens just past the three-second
        /// window.
        /// </summary>
        private void _highPaintTimer_Tick(object sender, EventArgs e)
        {
                _terminal.Invalidate();
                if (DateTime.UtcNow > _highPaintExpiry)
                        _highPaintTimer.Stop();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
                base.OnNavigatedTo(e);
                // Reset navigations are skipped; other arrivals relayout, repaint and force a
                // resize even when the size hint is unchanged.
                if (e.NavigationMode != NavigationMode.Reset)
                {
                        UpdateOrientation();
                        _terminal.Invalidate();
                        UpdateSizes(force: true);
                }
        }

        private void DrawingSurface_Loaded(object sender, RoutedEventArgs e)
        {
            // The content provider is attached once per page, even if the surface is loaded again.
            if (!_terminalConnected)
            {
                _terminalConnected = true;
                UpdateOrientation();
                DrawingSurface.SetContentProvider(_terminal.CreateContentProvider());
            }
        }

        private void Keyboard_SendBuffer(Keyboard sender, byte[] bytes)
        {
            // Null or empty buffers from the keyboard are ignored.
            if (bytes != null && bytes.Length > 0)
                _terminal.send_chars(bytes, bytes.Length, true);
        }

        private void Keyboard_SendFunctionKey(Keyboard sender, string fkey, Modifiers modifiers)
        {
            _terminal.send_function(fkey, (int)modifiers);
        }

        private void UpdateOrientation()
        {
            UpdateForMode();
            UpdateSizes();
            var rootVisual = (PhoneApplicationFrame)Application.Current.RootVisual;
            if (rootVisual.ActualHeight > 0)
            {
                // The paste box height subtracts fixed amounts and a 5 px margin from the frame
                // size; a portrait frame of 800 px gives 800 - 480 - 5 = 315 px.
                if (IsPortrait)
                    PasteBox.Height = rootVisual.ActualHeight - 480 - 5;
                else
                    PasteBox.Height = rootVisual.ActualWidth - 328 - 5;
            }
            // Orientation changes and first load repaint in a burst, since sizes may keep settling
            // for a short time.
            StartHighPaintTimer();
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // In portrait the surface is shifted up by the frame translation the software keyboard
            // causes; landscape clears the shift.
            DrawingSurface.Margin = IsPortrait ? new Thickness(0, -_keyboardHeight, 0, 0) : new Thickness(0);
            SizeTipContainer.Margin = DrawingSurface.Margin;
            UpdateOrientation();
            // Flushes text typed in the input box before the layout changes, without pressing
            // Enter.
            SendInput(false);
            _terminal.Invalidate();
        }

        private void SendInput(bool withNewLine)
        {
            // Only the box that matches the masked state is read; both boxes are cleared
            // afterwards even if nothing was sent.
            var text = _isMasked ? PassInput.Password : TxtInput.Text;
            if (!string.IsNullOrEmpty(text))
            {
                PuTTYInterop.SendString(text, false);

                // Enter is sent as a function key after the text, and only when there was text to
                // send.
                if (withNewLine)
                    _terminal.send_function("enter", 0);
            }
            PassInput.Password = string.Empty;
            TxtInput.Text = string.Empty;
        }

        private void txtInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SendInput(withNewLine: true);
            }
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Binds TranslateY to the Y of the frame's first transform, so frame movement while
            // the software keyboard opens reaches OnTranslateYPropertyChanged.
            var appFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (appFrame != null)
            {
                var rt = appFrame.RenderTransform as TransformGroup;
                if (rt != null)
                {
                    var tt = rt.Children[0] as TranslateTransform;
                    var binding = new Binding("Y") { Source = tt };
                    SetBinding(TranslateYProperty, binding);
                }
            }

            Keyboard.LoadLayout();
        }

	    public static readonly DependencyProperty TranslateYProperty = DependencyProperty.Register(
		    "TranslateY",
		    typeof(double),
		    typeof(Terminal),
		    new PropertyMetadata(0.0, OnTranslateYPropertyChanged)
	    );

        /// <summary>
        /// Stores the frame translation as the keyboard height and, in portrait only, sets the
        /// surface's top margin to its negated value; the orientation handler reapplies it after
        /// rotation.
        /// </summary>
        private static void OnTranslateYPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var p = (Terminal)d;
            p._keyboardHeight = (double)e.NewValue;
            if (p.IsPortrait)
            {
		            p.DrawingSurface.Margin = new Thickness(0, -p._keyboardHeight, 0, 0);
		            p.SizeTipContainer.Margin = p.DrawingSurface.Margin;
            }
        }

        /// <summary>
        /// The first valid size is applied directly; later sizes dim the surface and restart the
        /// debounce timer. The timer is also restarted when it is already running, so continuous
        /// size changes keep postponing the resize.
        /// </summary>
        private void UpdateSizes(bool force = false)
        {
            Windows.Foundation.Size sizeHint;
            if (GetTerminalSizeHint(out sizeHint))
            {
                if (_firstResize)
                {
                    _terminal.RenderResolution = sizeHint;
                    _nextRenderResolution = sizeHint;
                    _firstResize = false;
                }
                else if (sizeHint != _terminal.RenderResolution || sizeHint != _nextRenderResolution || force || _resizeTimer.IsEnabled)
                {
                        DrawingSurface.Opacity = 0.2;
                        _nextRenderResolution = sizeHint;
                        _resizeTimer.Stop();
                        _resizeTimer.Start();
                }
            }
        }

        private bool GetTerminalSizeHint(out Windows.Foundation.Size size)
        {
            var width = DrawingSurface.ActualWidth;
            var height = DrawingSurface.ActualHeight;
            // No size before layout has run; callers then keep their current resolution.
            if (width <= 0 || height <= 0)
            {
                size = new Windows.Foundation.Size();
                return false;
            }
            // Converts layout units to physical pixels; a 480 x 728 surface at ScaleFactor 150
            // gives 720 x 1092.
            size = new Windows.Foundation.Size((float)Math.Round(width * Application.Current.Host.Content.ScaleFactor / 100), (float)Math.Round(height * Application.Current.Host.Content.ScaleFactor / 100));
            return true;
        }

        private void ResizeTimerOnTick(object sender, EventArgs eventArgs)
        {
            Windows.Foundation.Size sizeHint;
            // Without a valid size the timer keeps running and retries on the next tick, but the
            // surface is undimmed either way.
            if (GetTerminalSizeHint(out sizeHint))
            {
                _resizeTimer.Stop();
                _terminal.RenderResolution = sizeHint;
            }
            DrawingSurface.Opacity = 1.0;
        }

        private void DrawingSurface_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSizes();
        }

        private void Terminal_OnBackKeyPress(object sender, CancelEventArgs e)
        {
            // A leaving modal mode returns to Normal; with a live terminal the user confirms
            // disconnecting, and the page stays open whether or not they confirm.
            if (!e.Cancel)
            {
                if (Mode != TerminalMode.Normal)
                {
                    Mode = TerminalMode.Normal;
                    e.Cancel = true;
                }
                else if (Hub.Instance.TerminalActive)
                {
                        if (MessageBox.Show(Obralio.PuTTY.Resources.AppResources.DisconnectOnBack, Obralio.PuTTY.Resources.AppResources.DisconnectOnBackTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                                PuTTYInterop.Disconnect();
                        e.Cancel = true;
                }
            }
        }

        private void DrawingSurface_OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Each gesture starts with no scroll remainder and with key capture off; capture is
            // restored when the gesture completes.
            _currentScroll = 0;
            Keyboard.CaptureEnabled = false;
            _startFontSize = _terminal.FontSize;
            if (Mode == TerminalMode.SelectingText)
            {
                // In selection mode a touch is reported as a left button press at the touch point.
                MouseReport(MouseState.DownLeft, e.ManipulationOrigin);
                e.Handled = true;
            }
        }

        private void MouseReport(MouseState state, Point origin)
        {
	        // Touch positions are in layout units and the terminal works in physical pixels, so
	        // they are scaled as in GetTerminalSizeHint.
	        var scale = Application.Current.Host.Content.ScaleFactor / 100.0;
            _terminal.MouseReport(state,
                origin.X * scale,
                origin.Y * scale,
                BlockSelSwitch.IsChecked ?? false
            );
        }

        private void DrawingSurface_OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {

            if (e.PinchManipulation != null)
            {
                var scale = e.PinchManipulation.CumulativeScale;
                // Font size snaps to multiples of 4 and is then clamped; starting at 16 with scale
                // 1.3 gives round(5.2) * 4 = 20.
                var newFontSize = (int)Math.Round(_startFontSize * scale / 4) * 4;
                _terminal.FontSize = newFontSize < Params.MinFontSize ? Params.MinFontSize : newFontSize > Params.MaxFontSize ? Params.MaxFontSize : newFontSize;
            }
            else
            {
                // Non-pinch deltas reset the base size, so a later pinch in the same gesture
                // scales from the current font size.
                _startFontSize = _terminal.FontSize;
                switch (Mode)
                {
                    case TerminalMode.Normal:
                        // Dragging up gives a negative Y, so upward drags produce positive line
                        // counts.
                        _currentScroll -= e.DeltaManipulation.Translation.Y * ScrollScale;
                        // The cast truncates toward zero and only whole lines are scrolled; the
                        // fraction stays in _currentScroll for the next delta.
                        int scrollLines = (int)_currentScroll;
                        if (scrollLines != 0)
                        {
                            PuTTYInterop.ScrollTerm(0, scrollLines, 0);
                            _currentScroll -= scrollLines;
                        }
                        break;

                    case TerminalMode.SelectingText:
                        MouseReport(MouseState.Drag, e.ManipulationOrigin);
                        e.Handled = true;
                        break;
                }
            }
        }

        private void DrawingSurface_OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
                if (Mode == TerminalMode.SelectingText)
                {
                        MouseReport(MouseState.Up, e.ManipulationOrigin);
                        var selection = PuTTYInterop.ReadCopiedData(false);
                        // Copy is enabled only when the selection has at least one non-whitespace
                        // character.
                        BtnCopy.IsEnabled = !string.IsNullOrEmpty(selection) && !string.IsNullOrEmpty(selection.Trim());
                }
                Keyboard.CaptureEnabled = Mode == TerminalMode.Normal;
        }

        /// <summary>
        /// Applies the mask on the active page, or stores it for the constructor of the next page.
        /// </summary>
        public static void MaskNextInput(bool mask)
        {
                if (_activeInstance != null)
                        _activeInstance.MaskInput(mask);
                else
                        _isMasked = mask;
        }

        private void MaskInput(bool mask)
        {
            // Both boxes are cleared when the mask state flips, so typed text never moves between
            // the plain and password boxes.
            if (_isMasked != mask)
            {
                TxtInput.Text = string.Empty;
                PassInput.Password = string.Empty;
            }
            _isMasked = mask;
            TxtInput.Visibility = _isMasked ? Visibility.Collapsed : Visibility.Visible;
            PassInput.Visibility = _isMasked ? Visibility.Visible : Visibility.Collapsed;
            // Focus only moves when the input panel is shown and connected, matching the focus
            // rule in UpdateForMode.
            if (InputPanel.Visibility == Visibility.Visible && IsConnected)
            {
                if (mask)
                    PassInput.Focus();
                else
                    TxtInput.Focus();
            }
        }

        private void DrawingSurface_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            _terminal.Invalidate();
            // Tapping the terminal while the settings overlay is open closes it and saves the
            // settings, like the OK button.
            if (KeyboardSettingsOverlay.Visibility == Visibility.Visible)
                HideKeyboardSettings();
        }

        private void Keyboard_OnShowSettings(object sender, EventArgs e)
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            string layout;
            // A stored layout is selected only if its keyboard file still exists; otherwise the
            // first list entry is selected.
            if (settings.TryGetValue("KeyboardLayout", out layout) && File.Exists("Assets/keyboards/" + layout + ".pkbd"))
                KeyboardLayout.SelectItem(Keyboard.Layouts.FindIndex(entry => entry.Filename == layout));
            else
                KeyboardLayout.SelectItem(0);
            Mode = TerminalMode.KeyboardSettings;
        }

        private void HideKeyboardSettings()
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            // The message appears only while no layout has been stored, and it is shown before the
            // first value is written below.
            if (!settings.Contains("KeyboardLayout"))
                MessageBox.Show(Obralio.PuTTY.Resources.AppResources.KeyboardEdit, Obralio.PuTTY.Resources.AppResources.KeyboardSettings, MessageBoxButton.OK);
            // Index -1 means nothing is selected, and the stored layout is then left as it was.
            if (KeyboardLayout.SelectedIndex != -1)
                settings["KeyboardLayout"] = Keyboard.Layouts[KeyboardLayout.SelectedIndex].Filename;
            Keyboard.LoadLayout();
            settings.Save();
            Mode = TerminalMode.Normal;
        }

        private void KBSettingsOK_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            HideKeyboardSettings();
        }

        private void HorzAppBar_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            CheckStoryboards();
            // The bar opens only when its set width is more than 1 px short of its actual width;
            // the link button is refreshed from the copied data first.
            if (HorzAppBar.Width < HorzAppBar.ActualWidth - 1)
            {
                    var s = PuTTYInterop.ReadCopiedData(true);
                    BtnOpenUrl.IsEnabled = s.ExtractUris().Any();
                    _horzAppBarStoryboardOpen.Begin();
            }
        }

        private void CheckStoryboards()
        {
            // The open storyboard captures ActualWidth on first use and keeps that target
            // afterwards.
            if (_horzAppBarStoryboardOpen == null)
                _horzAppBarStoryboardOpen = CreateStoryBoard(HorzAppBar.ActualWidth);
            if (_horzAppBarStoryboardClose == null)
                _horzAppBarStoryboardClose = CreateStoryBoard(HorzAppBarOverhang);
        }

        private void CloseHorzAppBar()
        {
            // Only runs when the bar is wider than the 49 px overhang, so closing an already
            // closed bar is skipped.
            if (HorzAppBar.Width > 50)
            {
                CheckStoryboards();
                _horzAppBarStoryboardClose.Begin();
            }
        }

        private Storyboard CreateStoryBoard(double width)
        {
            // No From value is set, so the animation always starts at the bar's current width; it
            // lasts 250 ms with quadratic ease in and out.
            var horzAppBarWidth = new DoubleAnimation
            {
                To = width,
                Duration = new Duration(TimeSpan.FromMilliseconds(250))
            };
            horzAppBarWidth.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var storyboard = new Storyboard
            {
                Duration = horzAppBarWidth.Duration
            };
            storyboard.Children.Add(horzAppBarWidth);
            Storyboard.SetTarget(horzAppBarWidth, HorzAppBar);
            Storyboard.SetTargetProperty(horzAppBarWidth, new PropertyPath("Width"));
            return storyboard;
        }

        private void Terminal_OnTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Any tap on the page closes an opened side bar.
            CloseHorzAppBar();
        }

        private void BtnPaste_OnClick(object sender, RoutedEventArgs e)
        {
            // Entering paste mode starts with an empty box, and UpdateForMode then focuses it.
            PasteBox.Text = string.Empty;
            Mode = TerminalMode.Pasting;
        }

        private void BtnSelect_OnClick(object sender, RoutedEventArgs e)
        {
            Mode = TerminalMode.SelectingText;
            // Copy stays disabled until a selection gesture completes with non-whitespace text.
            BtnCopy.IsEnabled = false;
        }

        private void BtnCopy_OnClick(object sender, RoutedEventArgs e)
        {
            // A null selection becomes empty, and whitespace is trimmed before copying and showing
            // the text.
            var selection = (PuTTYInterop.ReadCopiedData(false) ?? string.Empty).Trim();
            Clipboard.SetText(selection);
            MessageBox.Show("The following data has been copied to the clipboard:\r\n\r\n" + selection);
            Mode = TerminalMode.Normal;
        }

        private void SwitchToNormal(object sender, RoutedEventArgs e)
        {
            Mode = TerminalMode.Normal;
        }

        private void PasteBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the paste box cancels pasting without sending anything.
            if (Mode == TerminalMode.Pasting)
                Mode = TerminalMode.Normal;
        }

        private void BtnOpenUrl_OnClick(object sender, RoutedEventArgs e)
        {
            var uris = PuTTYInterop.ReadCopiedData(true).ExtractUris();
            // The list is refilled before the mode changes, so selection events raised by clearing
            // it are ignored by the mode check in UriList_OnSelectionChanged.
            UriList.Items.Clear();
            foreach (var uri in uris)
                UriList.Items.Add(uri);
            Mode = TerminalMode.SelectingUri;
        }

        private async void UriList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Mode == TerminalMode.SelectingUri)
            {
                // Opens the first newly selected link and returns to Normal even when the
                // selection only removed items.
                if (e.AddedItems.Count > 0)
                    await Windows.System.Launcher.LaunchUriAsync(new Uri((string)e.AddedItems[0], UriKind.Absolute));
                Mode = TerminalMode.Normal;
            }
        }

        private void KeyboardSoundSwitch_OnClick(object sender, RoutedEventArgs e)
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            // A null checked state counts as off, both for the live key sound flag and for the
            // saved value.
            KeyButton.EnableSounds = KeyboardSoundSwitch.IsChecked ?? false;
            settings["KeySounds"] = KeyboardSoundSwitch.IsChecked ?? false;
            settings.Save();
        }

        private void TallKeysSwitch_OnClick(object sender, RoutedEventArgs e)
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            // The value is saved right away, as with the sound switch.
            settings["TallKeys"] = TallKeysSwitch.IsChecked ?? false;
            settings.Save();
        }
    }
}
