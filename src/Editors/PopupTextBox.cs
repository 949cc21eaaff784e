/*
 * One shared modal text prompt. A single static popup is built once in the static constructor: a
 * semitransparent backdrop, a bordered dialog with a header, a plain box and a password box in the
 * same row, and an OK button. Prompt fills the dialog and shows it. OK or Enter passes the visible
 * box's text to the caller's callback. Back or a tap on the backdrop closes it without calling
 * back. Because all state is static, only one prompt can be open at a time.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY.Editors
{
    class PopupTextBox
    {
        private static readonly Popup Overlay;
        private static readonly Grid PopupGrid;
        private static readonly TextBlock PopupHeader;
        private static readonly TextBox Editor;
        private static readonly PasswordBox EditorPassword;
        /// <summary>
        /// Set by Prompt and cleared by the Closed handler; when it is null, OK delivers nothing.
        /// </summary>
        private static Action<string> _callback;
        private static readonly Border Border;

        static PopupTextBox() {
            Overlay = new Popup();
            PopupGrid = new Grid();
            PopupHeader = new TextBlock();

            // App-wide Back handler: while the prompt is open, Back closes it and cancels the back
            // navigation.
            App.BackKeyPress += (sender, e) => {
                if (Overlay.IsOpen) {
                    Overlay.IsOpen = false;
                    e.Cancel = true;
                }
            };

            var background = new Grid();
            background.Tap += (sender, args) => {
                // Taps inside the dialog have another OriginalSource, so only taps on the bare
                // backdrop close the popup.
                if (args.OriginalSource == background)
                    Overlay.IsOpen = false;
            };
            // Two equal star rows; the border has no row set, so it sits top-aligned in the upper
            // half.
            background.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            background.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            Overlay.Child = background;
            background.Background = (Brush)Application.Current.Resources["PhoneSemitransparentBrush"];
            background.HorizontalAlignment = HorizontalAlignment.Stretch;

            Border = new Border() {
                BorderBrush = (Brush)Application.Current.Resources["PhoneForegroundBrush"],
                BorderThickness = (Thickness)Application.Current.Resources["PhoneBorderThickness"],
                Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"],
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(10),
                MaxWidth = 600
            };
            background.Children.Add(Border);

            // The header and button rows size to their content, and the editor row takes what
            // remains.
            PopupGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            PopupGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            PopupGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            PopupGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            Border.Child = PopupGrid;

            PopupGrid.Children.Add(PopupHeader);
            PopupHeader.Foreground = (Brush)Application.Current.Resources["PhoneForegroundBrush"];
            PopupHeader.FontSize = (double)Application.Current.Resources["PhoneFontSizeLarge"];
            PopupHeader.FontWeight = FontWeights.Bold;
            PopupHeader.Margin = new Thickness(10);
            PopupHeader.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(PopupHeader, 0);
            Grid.SetRow(PopupHeader, 0);

            Editor = new System.Windows.Controls.TextBox();
            Editor.KeyDown += EditorOnKeyDown();
            PopupGrid.Children.Add(Editor);
            Grid.SetColumn(Editor, 0);
            Grid.SetRow(Editor, 1);

            // Shares row 1 with Editor; Prompt makes exactly one of the two visible.
            EditorPassword = new System.Windows.Controls.PasswordBox();
            EditorPassword.KeyDown += EditorOnKeyDown();
            PopupGrid.Children.Add(EditorPassword);
            Grid.SetColumn(EditorPassword, 0);
            Grid.SetRow(EditorPassword, 1);

            var ok = new Button() {Content = AppResources.OK, HorizontalAlignment = HorizontalAlignment.Right, Width = 220};
            Grid.SetRow(ok, 2);
            PopupGrid.Children.Add(ok);
            ok.Click += OkOnClick;

            // Runs on every close, whether from OK, Back or a backdrop tap.
            Overlay.Closed += (sender, e) => _callback = null;
        }

        /// <summary>
        /// Builds a handler so that Enter in either box acts like OK.
        /// </summary>
        private static KeyEventHandler EditorOnKeyDown()
        {
            return (sender, e) => {
                if (e.Key == Key.Enter)
                    OkOnClick(sender, e);
            };
        }

        /// <summary>
        /// Returns false when another prompt is already open, true when this one opened; the
        /// entered text arrives only through the callback, which is never called on dismissal.
        /// </summary>
        public static bool Prompt(string title, string value, Action<string> callback, bool passwordMask=false)
        {
            // A second prompt is refused rather than replacing the open one's text and callback.
            if (IsOpen) {
                return false;
            }

            PopupHeader.Text = title;

            if (passwordMask)
            {
                Editor.Visibility = System.Windows.Visibility.Collapsed;
                EditorPassword.Visibility = System.Windows.Visibility.Visible;
                EditorPassword.Password = value;
            }
            else
            {
                EditorPassword.Visibility = System.Windows.Visibility.Collapsed;
                Editor.Visibility = System.Windows.Visibility.Visible;
                Editor.Text = value;
            }

            _callback = callback;

            // Copies the root visual's render transform onto the overlay.
            Overlay.RenderTransform = Application.Current.RootVisual.RenderTransform;

            var page = (Grid) Overlay.Child;
            // In portrait the backdrop takes the frame's width and height as they are. In
            // landscape they are swapped, and the dialog is capped at 375 high. Example: a frame
            // with ActualWidth 480 and ActualHeight 800 gives an 800-wide, 480-high backdrop in
            // landscape.
            if ((App.RootFrame.Orientation & PageOrientation.Landscape) != PageOrientation.Landscape)
            {
                page.Width = App.RootFrame.ActualWidth;
                page.Height = App.RootFrame.ActualHeight;
                Border.MaxHeight = double.PositiveInfinity;
            }
            else
            {
                page.Width = App.RootFrame.ActualHeight;
                page.Height = App.RootFrame.ActualWidth;
                Border.MaxHeight = 375;
            }
            Overlay.IsOpen = true;

            // Focus is set only after the popup is open.
            if (passwordMask)
            {
                EditorPassword.Focus();
            }
            else
            {
                Editor.Focus();
            }
            
            return true;
        }

        private static void OkOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            if (_callback != null) {
                // The popup closes before the callback runs, so the callback sees no open prompt;
                // the Closed handler clears the field, hence the local copy.
                var callback = _callback;
                Overlay.IsOpen = false;
                // Whichever box Prompt made visible supplies the text.
                callback(Editor.Visibility == System.Windows.Visibility.Visible ? Editor.Text : EditorPassword.Password);
            }
        }

        public static bool IsOpen
        {
            get { return Overlay.IsOpen;  }
        }

        public class Results {
            public bool Shown { get; set; }
            public bool Committed { get; set; }
            public string Value { get; set; }
        }
    }
}
