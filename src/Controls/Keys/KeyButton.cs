/*
 * Defines a keyboard key control. It is a ContentControl with main content plus shift and AltGr
 * labels as dependency properties, along with the alignment, font size and brush of those
 * secondary labels. Plain CLR properties describe the key's kind, modifier, target page and
 * dead-key flags. A left mouse press can play a tap sound, switched on or off for every key by one
 * static flag, before normal handling continues.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System;

namespace Obralio.PuTTY.Controls.Keys
{
    public class KeyButton : ContentControl
    {
        #region typedefs

        /// <summary>
        /// Default is the enum's zero value, so it is what Type holds on a new KeyButton until set.
        /// </summary>
        public enum ButtonType
        {
            Default,
            Modifier,
            Jump
        }

        #endregion


        /// <summary>
        /// Both label properties default to an empty string, so their getters return "" until a
        /// value is set.
        /// </summary>
        public static readonly DependencyProperty ShiftContentProperty = DependencyProperty.Register("ShiftContent", typeof(string), typeof(KeyButton), new PropertyMetadata(""));
        public static readonly DependencyProperty AltGrContentProperty = DependencyProperty.Register("AltGrContent", typeof(string), typeof(KeyButton), new PropertyMetadata(""));
        public static readonly DependencyProperty HorizontalAltContentAlignmentProperty = DependencyProperty.Register("HorizontalAltContentAlignment", typeof(HorizontalAlignment), typeof(KeyButton), new PropertyMetadata(HorizontalAlignment.Right));
        public static readonly DependencyProperty VerticalAltContentAlignmentProperty = DependencyProperty.Register("VerticalAltContentAlignment", typeof(VerticalAlignment), typeof(KeyButton), new PropertyMetadata(VerticalAlignment.Top));
        public static readonly DependencyProperty AltFontSizeProperty = DependencyProperty.Register("AltFontSize", typeof(double), typeof(KeyButton), new PropertyMetadata(16.0));
        /// <summary>
        /// The default is one black SolidColorBrush created once and shared as the default by every
        /// KeyButton.
        /// </summary>
        public static readonly DependencyProperty AltForegroundProperty = DependencyProperty.Register("AltForeground", typeof(Brush), typeof(KeyButton), new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        public KeyButton()
        {
            // Allocates six slots, each null until filled; the private setter means only this
            // class can replace the outer array.
            ByteArrays = new byte[6][];
        }

        public byte[][] ByteArrays { get; private set; }

        public Modifiers Modifier { get; set; }

        public string FKey { get; set; }

        public bool ShowsPopupPreview { get; set; }

        public bool IsChecked { get; set; }

        public string TargetPage { get; set; }

        public ButtonType Type { get; set; }

        /// <summary>
        /// Static, so one setting turns the tap sound on or off for all keys at once.
        /// </summary>
        public static bool EnableSounds { get; set; }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The sound plays before the base handler runs, so it happens whatever that handler
            // does with the event.
            if (EnableSounds)
                Audio.Play(Sounds.KeyboardTap);
            base.OnMouseLeftButtonDown(e);
        }

        public string ShiftContent
        {
            get { return GetValue(ShiftContentProperty).ToString(); }
            set { SetValue(ShiftContentProperty, value); }
        }

        public string AltGrContent
        {
            get { return GetValue(AltGrContentProperty).ToString(); }
            set { SetValue(AltGrContentProperty, value); }
        }

        public HorizontalAlignment HorizontalAltContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalAltContentAlignmentProperty); }
            set { SetValue(HorizontalAltContentAlignmentProperty, value); }
        }

        public VerticalAlignment VerticalAltContentAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalAltContentAlignmentProperty); }
            set { SetValue(VerticalAltContentAlignmentProperty, value); }
        }

        public double AltFontSize
        {
            get { return (double)GetValue(AltFontSizeProperty); }
            set { SetValue(AltFontSizeProperty, value); }
        }

        public Brush AltForeground
        {
            // Uses as rather than a cast, so a non-Brush value reads as null instead of throwing.
            get { return GetValue(AltForegroundProperty) as Brush; }
            set { SetValue(AltForegroundProperty, value); }
        }

        public bool IsDeadKey { get; set; }

        public bool IsDeadAltKey { get; set; }

        public bool HiddenAltGr { get; set; }

        public bool DualAltGr { get; set; }
    }
}
