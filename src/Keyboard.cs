/*
 * Implements an on-screen terminal keyboard. Layout files in Assets/keyboards are parsed into
 * pages of KeyButtons on the Board grid, and raw touch frames drive key highlighting, modifiers,
 * dead keys and auto-repeat. A released key becomes UTF-8 bytes through GetButtonBytes, which
 * picks one of the button's byte slots from the current modifier flags, composes any pending
 * diacritic using a table built from UnicodeData.txt and adds an ESC prefix for Alt, then raises
 * SendBuffer; function keys raise SendFunctionKey instead. Modifier and dead-key state is held in
 * _currentModifier, _diacritic and _currentDeadKey, and UpdateCaptions re-labels keys after that
 * state changes. LoadLayout must run before any touch can land on a key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Obralio.PuTTY.Annotations;
using Obralio.PuTTY.Controls.Keys;

namespace Obralio.PuTTY
{
    public sealed partial class Keyboard : UserControl
    {
        /// <summary>
        /// One entry in the layout picker: the display name taken from a layout file's first line
        /// and the file name without its .pkbd extension, which is what the KeyboardLayout setting
        /// stores.
        /// </summary>
        public class LayoutEntry
        {
            public String Name;
            public String Filename;
        }

        /// <summary>
        /// Size of the preview bubble shown above a hovered key, in pixels; Touch_FrameReported
        /// also uses these to position the bubble so that its bottom edge sits on the key.
        /// </summary>
        private const double PopupHeight = 100;
        private const double PopupWidth = 60;
        /// <summary>
        /// Holds the shift-style modifier keys ("s" lines) and also any key marked as a dead key
        /// with "+d", so that ResetModifiers and btn_Toggle refresh the checked look of all of them
        /// together.
        /// </summary>
        private readonly List<KeyButton> _modifierKeys = new List<KeyButton>();
        /// <summary>
        /// Flags of the modifiers now held or latched; the low three bits also pick the byte slot
        /// in GetButtonBytes, and ResetModifiers clears the low eight bits after each typed key.
        /// </summary>
        private Modifiers _currentModifier;
        private static readonly Encoding Encoding = Encoding.UTF8;
        /// <summary>
        /// Named pages from "p &lt;name&gt;" lines, looked up by jump keys through
        /// SwitchTo(string); pages without a name are added to Board but cannot be jumped to.
        /// </summary>
        private readonly Dictionary<string, Grid> _pages = new Dictionary<string, Grid>();


        /// <summary>
        /// Maps a two-character string to one character. Keys are either a base character followed
        /// by a combining mark (the canonical decomposition), or a lone combining mark, which maps
        /// to the spacing character of the same name. It is filled once per process and stays empty
        /// in the designer.
        /// </summary>
        public static readonly Dictionary<string, string> PrecomposedCharacters;

        /// <summary>
        /// Raised with the bytes a key produces; btn_Click raises it only when the key has bytes
        /// under the current modifiers.
        /// </summary>
        public event SendBufferHandler SendBuffer;
        /// <summary>
        /// Raised instead of SendBuffer for keys that carry an FKey name, passing that name and the
        /// full modifier flags so the receiver builds the escape sequence.
        /// </summary>
        public event SendFunctionKeyHandler SendFunctionKey;
        /// <summary>
        /// Raised when the saved layout is missing or unreadable on load, and when the
        /// hide-keyboard key (a "j" key without a target page) is held.
        /// </summary>
        public event EventHandler ShowSettings;

        /// <summary>
        /// Builds PrecomposedCharacters from UnicodeData.txt once for the type. For example, the
        /// entry for U+00E9 has decomposition "0065 0301", giving key "e" + U+0301 and value "é".
        /// An entry named "COMBINING X" is also paired with the entry named exactly "X", so a lone
        /// combining mark maps to its spacing form. Only decompositions of exactly two four-digit
        /// code points are kept, so tagged or longer decompositions are skipped.
        /// </summary>
        static Keyboard()
        {
            // The designer cannot read the asset files, so it gets an empty table and every
            // diacritic lookup simply misses.
            if (!DesignerProperties.IsInDesignTool)
            {
                Audio.Prepare();

                // Compositions.txt is missing from http://unicode.org/Public/UNIDATA/, so we can use UnicodeData.txt instead
                // The UnicodeData.txt file gets split into separate lines
                String[] lines = File.ReadAllText("Assets/UnicodeData.txt").
	                Split('\n');
				
                // For each separate line, we split that into fields separated by semicolons
                // We remove any entries with less than two fields (presumably empty lines)
				var unicodeData = lines.
                    Select(line => line.Split(';')).
                    Where(entry => entry.Length > 1).
                    ToArray();

                // For more information about the UnicodeData.txt file, see
                // http://unicode.org/reports/tr44/#UnicodeData.txt
                // We use the first two fields (code point and name) and the sixth (decomposition)
                var precompRegex = new Regex(@"^([\dA-F]{4})\s+([\dA-F]{4})$", RegexOptions.IgnoreCase);

                // We extract COMBINING CHARACTERS (because we're going to use them as
                // diacritics) from the list of fields we generated above and pair
                // each of them with the character whose name follows "COMBINING "
                var combinationPairs = from left in unicodeData
                                       where left[1].StartsWith("COMBINING ")
                                       join right in unicodeData on left[1].Substring(10) equals right[1]
                                       select new KeyValuePair<String, String>(
                                           Regex.Unescape(@"\u" + left[0]),
                                           Regex.Unescape(@"\u" + right[0]));

                // We take the decomposition field of UnicodeData to get a dictionary
                // of pre-composed single-character values as unicode strings,
                // indexed by a string value of the composition of 2
                // unicode characters.
                var precomposedPairs = unicodeData.
                    Select(entry => new { precomposed = entry[0], match = precompRegex.Match(entry[5]) }).
                    Where(entry => entry.match.Success).
                    ToDictionary(entry => Regex.Unescape(string.Format(@"\u{0}\u{1}", entry.match.Groups[1].Value, entry.match.Groups[2].Value)), entry => Regex.Unescape(@"\u" + entry.precomposed));

                // We combine all dictionaries into a single dictionary that contains
                // many different combinations of characters along with their related
                // single-character value, expressed as unicode strings
                PrecomposedCharacters = combinationPairs
                    .Concat(precomposedPairs)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);

                // Essentially, this means that a COMBINING character followed by
                // another character generates a PRECOMPOSED character, and the
                // to/from decomposition maps that we create means that we can
                // find out whether two characters need a precomposed character in
                // the middle as a diacritic, or whether we should let them be two
                // separate characters ('xd' for example, doesn't show a diacritic
                // so doesn't appear in our combination map)
            }
            else
            {
                // An empty table makes BytesToString and GetButtonBytes fall back to the
                // undecorated character.
                PrecomposedCharacters = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Copies the delegate to a local before the null test, so a handler removed between the
        /// test and the call cannot leave a null to invoke.
        /// </summary>
        private void OnShowSettings()
        {
            var handler = ShowSettings;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Row-height factor for pixel rows in layout files: 1.2 when the TallKeys setting is on,
        /// otherwise 1.
        /// </summary>
        private double _keyHeight;
        /// <summary>
        /// Cached on first read of Layouts and shared by all instances, so the keyboards folder is
        /// scanned only once per process.
        /// </summary>
        private static List<LayoutEntry> _layoutList;
        private readonly Popup _keyPopup = new Popup();
        private readonly TextBlock _keyPopupContent;
        /// <summary>
        /// The theme counts as dark when the green channel of the phone background colour is below
        /// 0x80, i.e. in the lower half of its range.
        /// </summary>
        private readonly bool _isDarkTheme = ((Color) Application.Current.Resources["PhoneBackgroundColor"]).G < 0x80;
        /// <summary>
        /// Background for main keys (isMain in NewBtn); _altKeyButtonColor below is the background
        /// for every other key.
        /// </summary>
        private readonly Color _keyButtonColor;
        private readonly Color _altKeyButtonColor;

        /// <summary>
        /// Lazily lists the layouts in Assets/keyboards. A file is listed only if its first line
        /// starts with "!", and the rest of that line, trimmed, becomes the display name. For
        /// example, "German", "English (US)" and "English (UK)" sort to English (UK), English (US),
        /// German.
        /// </summary>
        public static List<LayoutEntry> Layouts
        {
            get
            {
                if (_layoutList != null) return _layoutList;

                _layoutList = new List<LayoutEntry>();

                foreach (string file in Directory.GetFiles("Assets/keyboards/"))
                {
                    using (StreamReader sr = new StreamReader(File.OpenRead(file)))
                    {
                        string line = sr.ReadLine();

                        // Files that are empty or have no "!" header are left out of the picker,
                        // though LoadLayout(string) could still open them by name.
                        if (line == null || !line.StartsWith("!")) continue;

                        var name = line.Substring(1).Trim();

                        _layoutList.Add(new LayoutEntry { Name = name, Filename = Path.GetFileNameWithoutExtension(file) });
                    }
                }

                _layoutList.Sort((s1, s2) =>
                {
                    // English layouts should show first in the list.
                    var s1EnglishLayout = s1.Name.StartsWith("English");
                    var s2EnglishLayout = s2.Name.StartsWith("English");

                    // The XOR is true only when exactly one name starts with "English"; when both
                    // or neither do, an ordinal name comparison decides.
                    if (s1EnglishLayout ^ s2EnglishLayout)
                        // Exactly one of the layouts is English
                        return s1EnglishLayout ? -1 : 1;
                    else
                        return String.Compare(s1.Name, s2.Name, StringComparison.Ordinal);
                });

                return _layoutList;
            }
        }

        /// <summary>
        /// Builds the theme colours and the preview bubble, then wires the auto-repeat timer; no
        /// keys exist until LoadLayout is called.
        /// </summary>
        public Keyboard()
        {
            // Touch.FrameReported is an application-wide static event, so the handler is attached
            // only while the control is in the visual tree and detached on unload to stop stray
            // frames reaching a hidden keyboard.
            Loaded += (sender, args) => { Touch.FrameReported += Touch_FrameReported; };
            Unloaded += (sender, args) => { Touch.FrameReported -= Touch_FrameReported; };

            _keyButtonColor = _isDarkTheme
                ? Color.FromArgb(0xff, 0x47, 0x47, 0x47)
                : Colors.White;
            _altKeyButtonColor = _isDarkTheme
                ? Color.FromArgb(0xff, 0x33, 0x33, 0x33)
                : Color.FromArgb(0xff, 0xf3, 0xf3, 0xf3);

            // Board and ShowKeyboard used elsewhere come from the XAML and exist only after this
            // call.
            InitializeComponent();

            var keyPopupBorder = new Border
            {
                Background = (Brush) Application.Current.Resources["PhoneAccentBrush"],
                Width = PopupWidth,
                Height = PopupHeight,
                BorderBrush = (Brush) Application.Current.Resources["PhoneChromeBrush"],
                BorderThickness = (Thickness) Application.Current.Resources["PhoneBorderThickness"],
            };


            _keyPopup.Child = keyPopupBorder;

            // The text is 1.25 times the border width (75 against 60 pixels) and centred, so a
            // wide caption spreads evenly past both edges.
            _keyPopupContent = new TextBlock
            {
                Width = 1.25 * PopupWidth,
                TextAlignment = TextAlignment.Center,
                Style = (Style) Application.Current.Resources["PhoneTextTitle2Style"],
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            keyPopupBorder.Child = _keyPopupContent;

            // The timer is started by a finger going down on a key and stopped by release, by
            // moving to another key and by InvalidTouch.
            _keyRepeater.Tick += _keyRepeater_Tick;
        }

	    private void _keyRepeater_Tick(object sender, EventArgs e)
	    {
		    // Repeats the key now under the first finger, not the one first pressed, so sliding to
		    // another key and holding repeats that one after its own 750 ms delay; a modifier or
		    // dead key there stops the timer.
		    if (_highlighted1 != null && !IsModifier(_highlighted1))
		    {
			    btn_Click(_highlighted1);
				// After the first repeat fires, the interval drops to 100 ms, so
				// a held key repeats ten times a second until it is released or is no longer
				// highlighted.
				_keyRepeater.Interval = TimeSpan.FromMilliseconds(100);
		    }
		    else
		    {
				_keyRepeater.Stop();
		    }
	    }

	    /// <summary>
	    /// Reads the saved settings and loads that layout. If no layout is saved, or its .pkbd file
	    /// no longer exists, it loads en-gb and raises ShowSettings so the user can choose one.
	    /// </summary>
	    public void LoadLayout()
        {
            if (!DesignerProperties.IsInDesignTool)
            {
                var settings = IsolatedStorageSettings.ApplicationSettings;

                bool tallKeys;
                // TryGetValue leaves tallKeys false when the setting was never stored, giving
                // normal-height rows.
                settings.TryGetValue("TallKeys", out tallKeys);
                _keyHeight = tallKeys ? 1.2 : 1;

                string layoutName;

                if (!settings.TryGetValue("KeyboardLayout", out layoutName) || !File.Exists("Assets/keyboards/" + layoutName + ".pkbd"))
                {
                    LoadLayout("en-gb");
                    OnShowSettings();
                }
                else
                {
                    LoadLayout(layoutName);
                }
            }
        }

        /// <summary>
        /// When false, Touch_FrameReported ignores every frame; the setter also resets any touch in
        /// progress.
        /// </summary>
        private bool _captureEnabled = true;
        /// <summary>
        /// Set by InvalidTouch. While set, frames are ignored until none or only one lifting finger
        /// is reported, so a gesture that went wrong must end before keys respond again.
        /// </summary>
        private bool _invalidState;

        /// <summary>
        /// Key under the first finger (shown pressed) and key under the second finger during a
        /// two-finger chord.
        /// </summary>
        private KeyButton _highlighted1;
        private KeyButton _highlighted2;
        /// <summary>
        /// A modifier or jump key released on the same key it went down on is not toggled again;
        /// one released elsewhere is.
        /// </summary>
        private KeyButton _firstdown1; // Record first finger down for position of modifier key
        private Grid _switchingFromPage; // Record the page we were displaying before to trigger jump back after modifying it
		/// <summary>
		/// Auto-repeat timer; Touch_FrameReported sets it to 750 ms on key-down and the tick
		/// handler shortens it to 100 ms after the first repeat.
		/// </summary>
		private readonly DispatcherTimer _keyRepeater = new DispatcherTimer();

        /// <summary>
        /// Parse cursor used while reading a layout: the grid column and row for the next key, and
        /// the page that receives it.
        /// </summary>
        private int _col;
        private int _row;
        private Grid _page;
        /// <summary>
        /// Letter keys ("l" lines) and other character keys ("a" lines), re-captioned by
        /// UpdateCaptions whenever modifiers or the dead key change.
        /// </summary>
        private readonly List<KeyButton> _btnLetters = new List<KeyButton>();
        private readonly List<KeyButton> _btnAlphas = new List<KeyButton>();

        public bool CaptureEnabled
        {
            get { return _captureEnabled; }
            // Setting the value, even to the same value, drops the touch in progress and marks
            // state invalid so the frame that caused the change cannot type a key.
            set
            {
                _captureEnabled = value;
                InvalidTouch();
                // A 1 ms one-shot timer clears the invalid flag on a later dispatcher pass, but
                // only if capture is still enabled then; RestoreKeyboard relies on this when it
                // sets false then true back to back.
                DispatcherTimer tmr = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 1) };
                tmr.Tick += (sender, args) =>
                {
                    if (_captureEnabled) _invalidState = false;
                    tmr.Stop();
                    tmr = null;
                };
                tmr.Start();
            }
        }

        /// <summary>
        /// Abandons the current gesture: clears latched modifiers and dead-key captions via
        /// UpdateCaptions, returns both highlighted keys to their Normal or Checked look, and stops
        /// auto-repeat. It does not clear _diacritic or _currentDeadKey.
        /// </summary>
        private void InvalidTouch()
        {
            _invalidState = true;
            _currentModifier = Modifiers.None;
            UpdateButtonState(_highlighted1);
            UpdateButtonState(_highlighted2);
            _highlighted1 = _firstdown1 = _highlighted2 = null;
            _resetModifiersOnRelease = false;
			_keyRepeater.Stop();

            if (_switchingFromPage != null)
            {
                _switchingFromPage = null;
            }

            UpdateCaptions(false);
        }

        /// <summary>
        /// Interprets each frame with at most two fingers. A key acts when the first finger lifts
        /// on it; modifiers toggle on touch-down; a second finger is accepted only while the first
        /// holds a modifier, making chords like Ctrl plus a letter. Keys whose caption is empty
        /// count as no key.
        /// </summary>
        private void Touch_FrameReported(object sender, TouchFrameEventArgs e)
        {
            if (!CaptureEnabled)
            {
                return;
            }

            var touchPoints = e.GetTouchPoints(null);

            // Three or more fingers cancel the gesture at once.
            if (touchPoints.Count > 2)
            {
                InvalidTouch();
                return;
            }

            if (_invalidState)
            {
                // Leaves the invalid state only when no fingers remain or the last one is lifting;
                // that frame itself is still ignored.
                if (touchPoints.Count == 0 || (touchPoints.Count == 1 && touchPoints[0].Action == TouchAction.Up)) _invalidState = false;
                return;
            }

            if (touchPoints.Count < 1) return;

            KeyButton hovered = null;

            var firstTouch = touchPoints[0];

            var firstKey = ButtonFromPoint(firstTouch.Position);

            if (firstKey != null && (string) firstKey.Content != String.Empty)
            {
                if (firstTouch.Action == TouchAction.Up)
                {
					_keyRepeater.Stop();

                    // The first finger lifting while a second is still down is treated as a broken
                    // gesture rather than a key press.
                    if (touchPoints.Count > 1)
                    {
                        InvalidTouch();
                    }
                    else
                    {
                        // An ordinary key acts on release and then clears one-shot modifiers and
                        // any dead key, so Shift applies to a single character.
                        if (!IsModifier(firstKey)) // If the key being released is not a modifier key, act on it
                        {
                            btn_Click(firstKey);
                            ResetModifiers();
                        }
                        else if (IsModifier(firstKey) && firstKey != _firstdown1)
                        {
                            // A modifier reached by sliding from another key is toggled here; one
                            // pressed directly was already toggled on touch-down.
                            btn_Toggle(firstKey);
                        }
                        else if (firstKey.Type == KeyButton.ButtonType.Jump &&
                                 firstKey != _firstdown1)
                        {
                            SwitchTo(firstKey.TargetPage);
                            _switchingFromPage = null;
                        }
                        else if (_resetModifiersOnRelease)
                        {
                            InvalidTouch();
                            _invalidState = false;
                            ResetModifiers();
                        }

                        // After sliding from a jump key onto another page, releasing on any
                        // non-jump key shows the original page again.
                        if (_switchingFromPage != null && firstKey.Type != KeyButton.ButtonType.Jump)
						// If we started sliding from another page, then return to it after the key is released
                            SwitchTo(_switchingFromPage);
                    }
                    UpdateButtonState(_highlighted1);
                    // Clearing _firstdown1 here lets the next press of the same modifier toggle it
                    // again.
                    _highlighted1 = _firstdown1 = null; // Remove the release button as the highlighted button and discount the starting button too
                    _switchingFromPage = null;
                    UpdateCaptions();
                }
                else if (firstTouch.Action == TouchAction.Down && IsModifier(firstKey))
                {
                    // Modifiers toggle as soon as the finger goes down, so the latched state is
                    // already in place when a second finger arrives for a chord.
                    btn_Toggle(firstKey);
                    _highlighted1 = firstKey;
                    _firstdown1 = firstKey;
                    UpdateCaptions();
                }
                else if (firstTouch.Action == TouchAction.Down && firstKey.Type == KeyButton.ButtonType.Jump)
                {
                    _firstdown1 = firstKey;
                    _switchingFromPage = Board.Children.OfType<Grid>().SingleOrDefault(p=>p.Visibility == Visibility.Visible);
                    SwitchTo(firstKey.TargetPage);
                    // The same screen point is hit-tested again after the switch, so the key
                    // highlighted is the one on the new page under the finger.
                    var keyOnTargetPage = ButtonFromPoint(firstTouch.Position);
                    if (keyOnTargetPage != null)
                    {
                        UpdateButtonState(_highlighted1);
                        UpdateButtonState(keyOnTargetPage, true);
                        _highlighted1 = keyOnTargetPage;
                    }
                }
                else if (firstKey != _highlighted1)
                {
                    // The first finger sliding to another key while a second finger is down breaks
                    // the chord.
                    if (touchPoints.Count > 1)
                    {
                        InvalidTouch();
                    }
                    else
                    {
                        UpdateButtonState(_highlighted1);
                        UpdateButtonState(firstKey, true);
                        _highlighted1 = firstKey;
                        hovered = firstKey;

						// Moving onto a different key cancels a pending repeat of the previous
						// one.
						_keyRepeater.Stop();
                    }
                }
                else
                {
                    hovered = firstKey;
                }

                // Every key-down except modifiers and dead keys re-arms the repeat from scratch,
                // so a new press waits the full delay.
                if (firstTouch.Action == TouchAction.Down && !IsModifier(firstKey))
                {
                    _keyRepeater.Stop();
					// A key going down arms auto-repeat with 750 ms of delay
					// before the first repeat. Modifiers and dead keys never repeat.
					_keyRepeater.Interval = TimeSpan.FromMilliseconds(750);
                    _keyRepeater.Start();
                }
            }
            else
            {
                // A finger off every key with a second finger down is invalid; with one finger it
                // just clears the highlight so release there sends nothing.
                if (touchPoints.Count > 1)
                {
                    InvalidTouch();
                }
                else
                {
                    UpdateButtonState(_highlighted1);
                    _highlighted1 = _firstdown1 = null;
                }
            }

            if (touchPoints.Count == 2)
            {
                var secondTouch = touchPoints[1];
                var secondKey = ButtonFromPoint(secondTouch.Position);

                // A two-finger chord is valid only while the first finger holds a modifier or dead
                // key; otherwise the gesture is dropped.
                if (_highlighted1 == null || !IsModifier(_highlighted1))
                {
                    InvalidTouch();
                    return;
                }

                if (secondKey != null)
                {
                    if (secondTouch.Action != TouchAction.Up)
                    {
                        hovered = secondKey;
                    }

                    // The second key is ignored if it is the same kind of modifier as the held
                    // one, or if the first key is not a modifier and the second produces no bytes
                    // in the current state.
                    if ((!IsModifier(firstKey) && GetButtonBytes(secondKey) == null) || secondKey.Modifier == _highlighted1.Modifier)
                    {
                        secondKey = null;
                    }
                }

                // The second finger acts on release: modifiers toggle, jump keys switch page,
                // other keys send. _resetModifiersOnRelease then makes the held modifier clear
                // everything when it is lifted.
                if (secondTouch.Action == TouchAction.Up)
                {
                    if (secondKey != null)
                    {
                        if (IsModifier(secondKey))
                        {
                            btn_Toggle(secondKey);
                            UpdateCaptions();
                        }
                        else if (secondKey.Type == KeyButton.ButtonType.Jump)
                        {
                            SwitchTo(secondKey.TargetPage);
                            UpdateButtonState(secondKey);
                        }
                        else
                        {
                            btn_Click(secondKey);
                            UpdateButtonState(secondKey);
                        }
                        _highlighted2 = null;
                    }

                    _resetModifiersOnRelease = true;
                }
                else if (secondKey != _highlighted2)
                {
                    UpdateButtonState(_highlighted2);
                    UpdateButtonState(secondKey, true);
                    _highlighted2 = secondKey;
                }
            }

            // The preview appears only for main keys (ShowsPopupPreview) with a caption and stays
            // closed otherwise, including for a finger that is lifting.
            if (hovered != null && hovered.ShowsPopupPreview && (string) hovered.Content != String.Empty)
            {
                // The popup is hosted by this control's parent, which must be a Grid; it is added
                // there once on first use.
                Grid parentGrid = (Grid)Parent;
                
                if (_keyPopup.Parent != parentGrid)
                {
                    parentGrid.Children.Add(_keyPopup);
                }

                _keyPopupContent.Text = (string) hovered.Content;

                var keyTransform = hovered.TransformToVisual(Application.Current.RootVisual);

                // Anchors at the key's top centre, 2 pixels above it. For a key whose top centre
                // is at (200, 500) this gives (200, 498), so the popup gets VerticalOffset 398 and
                // HorizontalOffset 170.
                var mid = keyTransform.Transform(new Point(hovered.RenderSize.Width / 2, -2));

                _keyPopup.VerticalOffset = mid.Y - PopupHeight;
                _keyPopup.HorizontalOffset = mid.X - (PopupWidth / 2);
                _keyPopup.IsOpen = true;
            }
            else
            {
                _keyPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Tests if the button is a modifier
        /// </summary>
        /// <param name="btn"></param>
        /// <returns></returns>
        private bool IsModifier(KeyButton btn)
        {
            // Real modifier keys always count. Otherwise dead keys count as modifiers unless Ctrl
            // is held: with Shift a key needs IsDeadAltKey, without it IsDeadKey, so a dead key
            // can be dead in only one shift state.
            if (btn.Modifier != Modifiers.None)
            {
                return true;
            }
            else if (!_currentModifier.HasFlag(Modifiers.Ctrl))
            {
	            if (!_currentModifier.HasFlag(Modifiers.Shift))
	            {
		            return btn.IsDeadKey;
	            }
	            else
	            {
		            return btn.IsDeadAltKey;
	            }
            }
            else
            {
                return false;
            }
        }

        private KeyButton ButtonFromPoint(Point p)
        {
            // Returns the topmost KeyButton at a point given in host coordinates, or null when
            // none is there, including over gaps between keys.
            IEnumerable<UIElement> elements = VisualTreeHelper.FindElementsInHostCoordinates(p, this);

            return elements.OfType<KeyButton>().FirstOrDefault();
        }

        /// <summary>
        /// Returns the next line with surrounding whitespace trimmed, skipping blank lines and
        /// lines starting with '#', or null at end of input.
        /// </summary>
        private static String NextLine(TextReader sr)
        {
            String result;
            do
            {
                result = sr.ReadLine();
                if (result != null) result = result.Trim();
            } while (result != null && (result.Length == 0 || result[0] == '#'));
            return result;
        }
        /// <summary>
        /// Parses a size from a layout file. "40px" gives 40 × factor pixels, "auto" gives Auto,
        /// "2*" gives 2 star with no factor, and a plain "40" gives 40 × factor in defaultType.
        /// Rows pass _keyHeight as factor, so "40" becomes 48 pixels with tall keys.
        /// </summary>
        private static GridLength GridLength(String s, GridUnitType defaultType, Double factor)
        {
            if (s.EndsWith("px"))
                return new GridLength(Convert.ToDouble(s.Substring(0, s.Length - 2)) * factor, GridUnitType.Pixel);
            if (s == "auto")
                return new GridLength(1, GridUnitType.Auto);
            if (s.EndsWith("*"))
                return new GridLength(Double.Parse(s.Substring(0, s.Length - 1), CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(Double.Parse(s, CultureInfo.InvariantCulture) * factor, defaultType);
        }

        private static String Unescape(String s)
        {
            return s == @"\" ? s : Regex.Unescape(s);
        }

        /// <summary>
        /// parts[1] is the column span and parts[2] the caption. The key goes at the current
        /// cursor, which then moves right by the span, and is added to the page being parsed.
        /// </summary>
        private KeyButton NewBtn([NotNull] IList<String> parts, bool isMain = false)
        {
            var keyButton = new KeyButton
            {
                Background = new SolidColorBrush(isMain ? _keyButtonColor : _altKeyButtonColor),
                Content = Unescape(parts[2]),
                ShowsPopupPreview = isMain,
            };

            var width = Convert.ToInt32(parts[1]);
            Grid.SetColumnSpan(keyButton, width);
            Grid.SetColumn(keyButton, _col);
            Grid.SetRow(keyButton, _row);
            _col += width;

            _page.Children.Add(keyButton);
            return keyButton;
        }

        /// <summary>
        /// Returns the Ctrl bytes for a key: the explicit field at modifiedIndex if the line has
        /// one, otherwise a derived control code, or null when none applies, which leaves the key
        /// blank and silent under Ctrl.
        /// </summary>
        private static byte[] DefaultModifiedBytes([NotNull] IList<String> parts, int contentIndex, int modifiedIndex)
        {
            if (parts == null) throw new ArgumentNullException("parts");

            if (parts.Count > modifiedIndex) return Encoding.GetBytes(Unescape(parts[modifiedIndex]));

            var str = Unescape(parts[contentIndex]).ToUpper();

            // Characters from '@' to '_' map to 0–31 by subtracting '@'; for example "a"
            // uppercases to "A" (65), and 65 − 64 gives 1, Ctrl-A.
            if (str.Length == 1 && str[0] >= '@' && str[0] <= '_')
            {
                return new[] { ((byte)(str[0] - '@')) };
            }

            // Digits and a few symbols follow the usual terminal Ctrl mapping: "2" gives NUL, "3"
            // gives ESC, "8" gives DEL, and so on.
            switch (str)
            {
                case "2":
                    return new byte[] { 0 };
                case "3":
                    return new byte[] { 27 };
                case "4":
                    return new byte[] { 28 };
                case "5":
                    return new byte[] { 29 };
                case "6":
                case "^":
                    return new byte[] { 30 };
                case "7":
                    return new byte[] { 31 };
                case "8":
                    return new byte[] { 127 };
                case "-":
                    return new byte[] { 31 };
                case "~":
                    return new byte[] { 30 };
            }

            return null;
        }

        /// <summary>
        /// Opens Assets/keyboards/&lt;name&gt;.pkbd and parses it; the name comes from settings or
        /// is "en-gb".
        /// </summary>
        private void LoadLayout(String layoutName)
        {
            using (StreamReader sr = new StreamReader("Assets/keyboards/" + layoutName + ".pkbd"))
            {
                LoadLayout(sr, layoutName);
            }
        }

        /// <summary>
        /// Makes a key caption from the bytes it would send. With a pending diacritic it shows the
        /// composed character when the base-plus-mark pair is in the table, otherwise the plain
        /// character.
        /// </summary>
        private String BytesToString(Byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;

            // By default if diacritic is empty, bytes is really the full string
            if (_diacritic == null || _diacritic.Length == 0)
            {
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            
            // Otherwise there is a diacritic which needs to be composed with this character

            // Concatenate the bytes with diacritic 
            var combination = bytes.Concat(_diacritic).ToArray();

            var combined = Encoding.UTF8.GetString(combination, 0, combination.Length);
            string match;

            // See whether the combined string, as a key in the dictionary,
            // matches to a single character.

            // If it does, that means it's something like "e~" which is in the dictionary as 'ẽ',
            // so we store that in the string.

            // If 'the combined string' isn't in the dictionary, it means that string doesn't
            // have a sensible representative in unicode, so as we can't compose the diacritic
            // with the character, we'll just return the character itself and drop the diacritic
            // from the string.
            return PrecomposedCharacters.TryGetValue(combined, out match) 
                ? match
                : Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        private static Modifiers _lastModifierUpdatedCaptions;
        private bool _resetModifiersOnRelease;
        private byte[] _diacritic;
        private byte[] _lastDiacritic;
        private KeyButton _lastDeadKey;
        private KeyButton _currentDeadKey;

        /// <summary>
        /// Re-labels letter and character keys for the current Shift, Ctrl and AltGr state and
        /// pending dead key. Other flags are masked out, so Alt alone changes no caption. Skipped
        /// when nothing changed since the last run unless forced.
        /// </summary>
        private void UpdateCaptions(bool force = false)
        {
            //Quit early if there are no changes necessary.
            var newMod = _currentModifier & Modifiers.ShiftCtrlAltGr;
            // _diacritic is compared by reference, which works because btn_Toggle assigns a new
            // array or null whenever the dead key changes.
            if (!force && newMod == _lastModifierUpdatedCaptions && _diacritic == _lastDiacritic && _currentDeadKey == _lastDeadKey)
                return;
            
            // This cache field is static, so it is shared by every Keyboard instance.
            _lastModifierUpdatedCaptions = newMod;
            _lastDiacritic = _diacritic;
            _lastDeadKey = _currentDeadKey;

            // With AltGr, a letter shows its AltGr character, or the Shift+AltGr one when Shift is
            // also held; keys marked DualAltGr also show the Shift+AltGr character as a small
            // caption when Shift is off.
            if (newMod.HasFlag(Modifiers.AltGr))
            {
                foreach (KeyButton btn in _btnLetters)
                {
                    btn.Content = newMod.HasFlag(Modifiers.Shift) ? BytesToString(btn.ByteArrays[5]) : BytesToString(btn.ByteArrays[4]);
                    btn.ShiftContent = !newMod.HasFlag(Modifiers.Shift) && btn.DualAltGr
                        ? BytesToString(btn.ByteArrays[5])
                        : string.Empty;
                    btn.AltGrContent = string.Empty;
                }
            }
            else if (newMod.HasFlag(Modifiers.Ctrl))
            {
                foreach (KeyButton btn in _btnLetters)
                {
                    // The slot picked by the low two modifier bits decides whether the key shows
                    // anything; the caption itself is the plain or shifted character picked by the
                    // lowest bit.
                    btn.Content = btn.ByteArrays[(byte)newMod & 3] == null ? string.Empty : BytesToString(btn.ByteArrays[(byte)newMod & 1]);
                    btn.ShiftContent = string.Empty;
                    btn.AltGrContent = string.Empty;
                }
            }
            else
            {
                foreach (KeyButton letterBtn in _btnLetters)
                {
					letterBtn.Content = newMod.HasFlag(Modifiers.Shift) ? BytesToString(letterBtn.ByteArrays[1]) : BytesToString(letterBtn.ByteArrays[0]);
                    letterBtn.ShiftContent = string.Empty;
                    // Without AltGr, the small caption previews the AltGr character (the shifted
                    // one while Shift is held). DualAltGr keys show both characters side by side,
                    // and HiddenAltGr keys show none.
                    letterBtn.AltGrContent = letterBtn.HiddenAltGr
                        ? string.Empty
                        : newMod.HasFlag(Modifiers.Shift)
                            ? BytesToString(letterBtn.ByteArrays[5])
                            : letterBtn.DualAltGr
                                ? BytesToString(letterBtn.ByteArrays[4]) + BytesToString(letterBtn.ByteArrays[5])
                                : BytesToString(letterBtn.ByteArrays[4]);
                }
            }
                
            // The latched dead key keeps its caption so the user can see which accent is pending.
            foreach (KeyButton alphaBtn in _btnAlphas.Where(btn => btn != _currentDeadKey))
            {
                // The switch matches the masked flags exactly, so combinations not listed, such as
                // Ctrl with AltGr, fall to default with the unmodified captions.
                switch (newMod)
                {
                    default:
                        alphaBtn.Content = BytesToString(alphaBtn.ByteArrays[0]);
                        alphaBtn.ShiftContent = BytesToString(alphaBtn.ByteArrays[1]);
                        alphaBtn.AltGrContent = alphaBtn.HiddenAltGr
                            ? string.Empty
                            : alphaBtn.DualAltGr
                                ? BytesToString(alphaBtn.ByteArrays[4]) + BytesToString(alphaBtn.ByteArrays[5])
                                : BytesToString(alphaBtn.ByteArrays[4]);
                        break;
                    case Modifiers.Shift:
                        alphaBtn.Content = BytesToString(alphaBtn.ByteArrays[1]);
                        alphaBtn.ShiftContent = string.Empty;
                        alphaBtn.AltGrContent = alphaBtn.HiddenAltGr
                            ? string.Empty
                            : BytesToString(alphaBtn.ByteArrays[5]);
                        break;
                    case Modifiers.Ctrl:
                        // Under Ctrl a key shows its normal captions only when it has Ctrl (slot
                        // 2) or Shift+Ctrl (slot 3) bytes, hiding keys that would send nothing.
                        var bC = alphaBtn.ByteArrays[2];
                            alphaBtn.Content = bC == null || bC.Length == 0
                                ? string.Empty
                                : BytesToString(alphaBtn.ByteArrays[0]);
                        var bS = alphaBtn.ByteArrays[3];
                            alphaBtn.ShiftContent = bS == null || bS.Length == 0
                                ? string.Empty
                                : BytesToString(alphaBtn.ByteArrays[1]);
                        alphaBtn.AltGrContent = string.Empty;
                        break;
                    case Modifiers.ShiftCtrl:
                        var bSC = alphaBtn.ByteArrays[3];
                            alphaBtn.Content = bSC == null || bSC.Length == 0
                                ? string.Empty
                                : BytesToString(alphaBtn.ByteArrays[(byte)newMod & 1]);
                            alphaBtn.ShiftContent = string.Empty;
                        alphaBtn.AltGrContent = string.Empty;
                        break;
                    case Modifiers.AltGr:
                        alphaBtn.Content = BytesToString(alphaBtn.ByteArrays[4]);
                        alphaBtn.ShiftContent = alphaBtn.DualAltGr ? BytesToString(alphaBtn.ByteArrays[5]) : string.Empty;
                        alphaBtn.AltGrContent = string.Empty;
                        break;
                    case Modifiers.ShiftAltGr:
                        alphaBtn.Content = BytesToString(alphaBtn.ByteArrays[5]);
                        alphaBtn.ShiftContent = string.Empty;
                        alphaBtn.AltGrContent = string.Empty;
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the keyboard from a layout file. Each line starts with a one-character command
        /// followed by fields separated by spaces or tabs, and "+" lines adjust the most recently
        /// created key.
        /// </summary>
        private void LoadLayout([NotNull] TextReader sr, String layoutName)
        {
            _modifierKeys.Clear();
            _pages.Clear();
            _btnLetters.Clear();
            _btnAlphas.Clear();

            // The first child of Board is kept and every page from an earlier load is removed, so
            // pages start at index 1.
            while (Board.Children.Count > 1)
            {
                Board.Children.RemoveAt(1);
            }

            _page = null;
            var btn = default(KeyButton);

            string line;
            while ((line = NextLine(sr)) != null)
            {
                // A space after the first character splits the command from its first argument
                // even when they touch, so "+s2" becomes "+ s2" and "!Name" becomes "! Name".
                line = line.Insert(1, " ");
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0) continue;

                switch (parts[0])
                {
                    case "!":
                        // A "!" line overrides the name passed in; the "+l" option below uses its
                        // first word as a caption.
                        layoutName = line.Substring(1).Trim();
                        break;
                    case "p":
                        _page = new Grid
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };

                        // Only the first page stays visible; later pages start collapsed until a
                        // jump key shows them.
                        if (Board.Children.Count > 1)
                            _page.Visibility = Visibility.Collapsed;

                        Board.Children.Add(_page);

                        if (parts.Length > 1)
                            _pages[parts[1]] = _page;

                        _col = 0;
                        // The row starts at −1 so the first "r" line moves it to row 0.
                        _row = -1;
                        break;
                    case "c":
                        for (int i = 1; i < parts.Length; i++)
                            _page.ColumnDefinitions.Add(new ColumnDefinition
                            {
                                Width = GridLength(parts[i], GridUnitType.Star, 1)
                            });
                        break;
                    case "r":
                        _col = 0;
                        _page.RowDefinitions.Add(new RowDefinition
                        {
                            Height = GridLength(parts[1], GridUnitType.Pixel, _keyHeight)
                        });
                        _row++;
                        break;
                    case "g":
                        // "g" skips columns, one by default or the given count, to leave a gap.
                        if (parts.Length > 1)
                            _col += Convert.ToInt32(parts[1]);
                        else
                            _col++;
                        break;
                    case "a":
                        // "a" is a character key: parts[2] plain, parts[3] shifted, with optional
                        // parts[4] and parts[5] for Ctrl and Shift+Ctrl; missing ones are derived
                        // from the plain and shifted characters.
                        btn = NewBtn(parts, true);

                        btn.ByteArrays[0] = Encoding.GetBytes(Unescape(parts[2]));
                        btn.ByteArrays[1] = Encoding.GetBytes(Unescape(parts[3]));

                        btn.ByteArrays[2] = DefaultModifiedBytes(parts, 2, 4);
                        btn.ByteArrays[3] = DefaultModifiedBytes(parts, 3, 5);

                        _btnAlphas.Add(btn);
                        break;
                    case "l":
                        // "l" is a letter whose shifted form is its uppercase. The Ctrl bytes come
                        // from parts[3] or are derived from the letter, and Shift+Ctrl sends the
                        // same bytes.
                        parts[2] = parts[2].ToLower();
                        btn = NewBtn(parts, true);

                        btn.ByteArrays[0] = Encoding.GetBytes(parts[2].ToLower());
                        btn.ByteArrays[1] = Encoding.GetBytes(parts[2].ToUpper());

                        btn.ByteArrays[2] = DefaultModifiedBytes(parts, 2, 3);
                        btn.ByteArrays[3] = btn.ByteArrays[2];

                        _btnLetters.Add(btn);
                        break;
                    case "e":
                        // "e" is a secondary key with up to four byte slots from parts[3] onward
                        // in slot order; fewer fields leave the remaining slots empty.
                        btn = NewBtn(parts, false);

                        for (int j = 0; j < 4; j++)
                        {
                            if (j >= parts.Length - 3) break;

                            btn.ByteArrays[j] = 
                                System.Text.Encoding.UTF8.GetBytes(Unescape(parts[j + 3]));
                        }
                        break;
                    case "s":
                        btn = NewBtn(parts);
                        // parts[3] gives the flag's bit position counting from 1, so "3" becomes
                        // flag value 4.
                        btn.Modifier = (Modifiers)(1 << Convert.ToInt32(parts[3]) - 1);
                        _modifierKeys.Add(btn);
                        break;
                    case "f":
                        // Function keys send their name via SendFunctionKey; those named num_… get
                        // main-key styling and the preview bubble.
                        btn = NewBtn(parts, parts[3].StartsWith("num_"));
                        btn.FKey = parts[3];
                        break;
                    case "j":
                        btn = NewBtn(parts);
                        // A "j" key with a target page is a page-switch key handled by
                        // Touch_FrameReported; without one, tapping hides all pages and shows
                        // ShowKeyboard, and holding raises ShowSettings.
                        if (parts.Length > 3)
                        {
                            btn.Type = KeyButton.ButtonType.Jump;
                            btn.TargetPage = parts[3];
                        }
                        else
                        {
                            btn.Tap += (sender, args) =>
                            {
                                foreach (Grid g in Board.Children.OfType<Grid>())
                                {
                                    g.Visibility = Visibility.Collapsed;
                                }
                                ShowKeyboard.Visibility = Visibility.Visible;
                            };
                            btn.Hold += (sender, args) =>
                            {
                                OnShowSettings();
                            };
                        }
                        // A non-null Tag marks the key as non-typing, so btn_Click ignores it.
                        btn.Tag = true;
                        break;
                    case "m":
                        // "m" moves the cursor to an absolute column, and row if given, so keys
                        // can fill cells out of order or overlap row spans.
                        _col = Convert.ToInt32(parts[1]);
                        if (parts.Length > 2)
                            _row = Convert.ToInt32(parts[2]);
                        break;
                    case "+":
                        // Options apply to the key from the latest key line; a "+" line before any
                        // key has none to change.
                        for (int i = 1; i < parts.Length; i++)
                        {
                            switch (parts[i][0])
                            {
                                case 's':
                                    Grid.SetRowSpan(btn, Convert.ToInt32(parts[i].Substring(1)));
                                    break;
                                case 'l':
                                    // Shows the first word of the layout name on this key, for
                                    // example a key that names the active layout.
                                    btn.ShiftContent = layoutName.Split(' ')[0];
                                    break;
                                case 'h':
                                    btn.HorizontalContentAlignment = (HorizontalAlignment)
                                        Convert.ToInt32(parts[i].Substring(1));
                                    break;
                                case 'H':
                                    btn.HorizontalAltContentAlignment = (HorizontalAlignment)
                                        Convert.ToInt32(parts[i].Substring(1));
                                    break;
                                case 'p':
                                    {
                                        var p = Convert.ToDouble(parts[i].Substring(1));
                                        btn.Padding = new Thickness(p, btn.Padding.Top, p, btn.Padding.Bottom);
                                        break;
                                    }
                                case 'P':
                                    {
                                        var p = Convert.ToDouble(parts[i].Substring(1));
                                        btn.Padding = new Thickness(btn.Padding.Left, p, btn.Padding.Right, p);
                                        break;
                                    }
                                case 'f':
                                    btn.FontSize = Convert.ToDouble(parts[i].Substring(1));
                                    break;
                                case 'F':
                                    btn.AltFontSize = Convert.ToDouble(parts[i].Substring(1));
                                    break;
                                case 'c':
                                    btn.IsChecked = true;
                                    break;
                                case 'd':
                                    // "d" alone, "d3" or any longer form makes the key dead in
                                    // both shift states; "d2" only when shifted; any other single
                                    // digit only when unshifted.
                                    if (parts[i].Length == 1 || parts[i].Length > 2 || parts[i][1] == '3')
                                    {
	                                    btn.IsDeadKey = true;
                                        btn.IsDeadAltKey = true;
                                    }
                                    else if (parts[i][1] == '2')
                                    {
                                        btn.IsDeadAltKey = true;
                                    }
                                    else
                                    {
                                        btn.IsDeadKey = true;
                                    }
                                    _modifierKeys.Add(btn);
                                    break;
                                case 'g':
                                    {
                                        btn.ByteArrays[4] = Encoding.GetBytes(Unescape(parts[i].Substring(1)));

                                        // An explicit Shift+AltGr character from an earlier "G"
                                        // option on the same key is kept; otherwise it defaults to
                                        // the uppercase of the AltGr character.
                                        if (btn.ByteArrays[5] != null) break;

                                        btn.ByteArrays[5] =
                                            (parts[i].Substring(1) == "µ") // Special case
                                            ? Encoding.GetBytes("µ")
                                            : Encoding.GetBytes(Unescape(parts[i].Substring(1)).ToUpper());

                                        break;
                                    }
                                case 'G':
                                    {
                                        // "G" also sets DualAltGr so captions show both AltGr
                                        // characters together.
                                        btn.ByteArrays[5] = Encoding.GetBytes(Unescape(parts[i].Substring(1)));
                                        btn.DualAltGr = true;
                                        break;
                                    }
                                case 'x':
                                    btn.HiddenAltGr = true;
                                    break;
                            }
                        }
                        break;
                }
            }

            // Forced because the cached state from before the reload would otherwise make
            // UpdateCaptions skip the new keys.
            UpdateCaptions(true);
        }

        private void SwitchTo(String page)
        {
            // Jump targets are page names from "p" lines; an unknown name makes the dictionary
            // lookup throw.
            SwitchTo(_pages[page]);
        }

        private void SwitchTo([NotNull] Grid page)
        {
            foreach (Grid p in Board.Children.OfType<Grid>().Where(p => p != page))
            {
                p.Visibility = Visibility.Collapsed;
            }

            page.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Picks the byte slot from the low three modifier bits and returns null when it is empty.
        /// A pending diacritic is composed in, and with Alt held ESC (27) goes in front, so Alt+x
        /// sends 27 followed by "x".
        /// </summary>
        private byte[] GetButtonBytes(KeyButton btn)
        {
            if (btn == null)
                return null;
	        var bts = btn.ByteArrays[(byte)_currentModifier & 7];
            if (bts == null || bts.Length == 0) return null;

            // If there is a diacritic, it needs to be composed with this character
            if (_diacritic != null && _diacritic.Length != 0)
            {
                // Concatenate the bytes with diacritic 
                var combination = bts.Concat(_diacritic).ToArray();

                var combined = Encoding.UTF8.GetString(combination, 0, combination.Length);
                string match;

                // See whether the combined string, as a key in the dictionary,
                // matches to a single character.

                // If it does, that means it's something like "e+' prime" which is in the dictionary as 'é',
                // so we store that in the string.

                // If 'the combined string' isn't in the dictionary, it means that string doesn't
                // have a sensible representative in unicode, so as we can't compose the diacritic
                // with the character, we'll just keep the character itself.
                if (PrecomposedCharacters.TryGetValue(combined, out match))
                {
                    bts = Encoding.UTF8.GetBytes(match);
                }
                // Default a genuine diacritic preceeding space, ie "~ "
                else if (PrecomposedCharacters.TryGetValue(Encoding.UTF8.GetString(_diacritic, 0, _diacritic.Length), out match))
                {
                    bts = bts.Length == 1 && bts[0] == 32 ? Encoding.GetBytes(match) : Encoding.GetBytes(match).Concat(bts).ToArray();
                }
            }

            // Alt prefixes the bytes with ESC
            if (!_currentModifier.HasFlag(Modifiers.Alt))
            {
                return bts;
            }

            return new byte[] { 27 }.Concat(bts).ToArray();
        }

        /// <summary>
        /// Clears the low eight modifier bits and any pending dead key, then resyncs the checked
        /// look of each modifier and dead key; higher flag bits survive.
        /// </summary>
        void ResetModifiers()
        {
            _currentModifier &= (Modifiers)(~0xff);
            _diacritic = null;
            _currentDeadKey = null;
            foreach (KeyButton btn in _modifierKeys)
            {
                btn.IsChecked = (btn.Modifier & _currentModifier) != 0;
                UpdateButtonState(btn);
            }
        }

        /// <summary>
        /// Keys carrying an FKey always raise SendFunctionKey, even when they have no bytes in the
        /// current state.
        /// </summary>
        void btn_Click(KeyButton btn)
        {
	        if (btn.Tag != null) return;

            var bytes = GetButtonBytes(btn);

            if (String.IsNullOrEmpty(btn.FKey))
            {
                if (bytes != null)
                    SendBuffer.Invoke(this, bytes);
            }
            else
            {
                SendFunctionKey.Invoke(this, btn.FKey, _currentModifier);
            }
        }

        /// <summary>
        /// Toggles a modifier's flag, or latches or unlatches a dead key. Ctrl clears any pending
        /// dead key, and Ctrl and AltGr exclude each other: the one just pressed wins. The checked
        /// look of every other modifier is then refreshed.
        /// </summary>
        void btn_Toggle(KeyButton btn)
        {
            _currentModifier ^= btn.Modifier;

            // Set a key that's a dead key as a diacritic if it has no modifier and is
            // a dead key in the current modifier state
            var asDeadKey = btn.Modifier == Modifiers.None && IsModifier(btn) ? btn : null;

            if (asDeadKey != null)
            {
                asDeadKey.IsChecked = !asDeadKey.IsChecked;
                // The diacritic is the dead key's bytes in the current modifier state, so a key
                // dead in both states can latch a different accent when shifted.
                _diacritic = asDeadKey.IsChecked ? GetButtonBytes(asDeadKey) : null;
                UpdateButtonState(asDeadKey, true);
                _currentDeadKey = asDeadKey.IsChecked ? asDeadKey : null;

                // Consume 'shift' if in shift mode
                if (_highlighted1 == null || _highlighted1.Modifier == Modifiers.Shift ||
                    (_firstdown1 != null && _firstdown1.Modifier == Modifiers.Shift))
                {
                    _currentModifier &= ~Modifiers.Shift;
                }
            }

            if (_currentModifier.HasFlag(Modifiers.Ctrl))
            {
                // Ctrl cancels a pending dead key
                _currentDeadKey = null;
                _diacritic = null;
                asDeadKey = null;
            }

            if (_currentModifier.HasFlag(Modifiers.AltGr) && _currentModifier.HasFlag(Modifiers.Ctrl))
            {
                _currentModifier &= btn.Modifier == Modifiers.Ctrl ? ~Modifiers.AltGr : ~Modifiers.Ctrl;
            }

            // The dead key just handled is skipped because it was already drawn pressed above.
            foreach (KeyButton mod in _modifierKeys.Where(mod => mod != asDeadKey))
            {
                mod.IsChecked = (_currentModifier & mod.Modifier) != 0 || mod == _currentDeadKey;
                UpdateButtonState(mod, btn == mod);
            }
        }

        /// <summary>
        /// A hovered key shows Pressed; otherwise latched modifiers show Checked and all others
        /// Normal.
        /// </summary>
        private static void UpdateButtonState(KeyButton btn, bool hovered = false)
        {
            if (btn == null) return;

            if (hovered)
            {
                VisualStateManager.GoToState(btn, "Pressed", true);
            }
            else if (btn.IsChecked)
            {
                VisualStateManager.GoToState(btn, "Checked", true);
            }
            else
            {
                VisualStateManager.GoToState(btn, "Normal", true);
            }
        }

        /// <summary>
        /// Flipping CaptureEnabled off and on resets touch state and ignores the tapping finger,
        /// then hides the restore button and shows the first layout page, which sits at index 1
        /// after the kept first child.
        /// </summary>
        private void RestoreKeyboard(object sender, GestureEventArgs e)
        {
            if (CaptureEnabled)
            {
                CaptureEnabled = false;
                CaptureEnabled = true;

                ShowKeyboard.Visibility = Visibility.Collapsed;

                Board.Children[1].Visibility = Visibility.Visible;
            }
        }
    }
}
