/*
 * Toggle switch editor whose value is the checked state as text. Reading gives
 * IsChecked.ToString(), and writing goes through bool.Parse, so only "true" or "false" in any
 * letter case is accepted.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Obralio.PuTTY.Editors
{
    class ValuedCheckbox : ToggleSwitch, IValueEditor
    {
        /// <summary>
        /// Used as the toggle's header object so long header text wraps.
        /// </summary>
        private readonly TextBlock _header = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public ValuedCheckbox()
        {
            this.Header = _header;
        }

        UIElement IValueEditor.UIElement {
            get { return this; }
        }

        string IValueEditor.Header {
            get {
                return _header.Text;
            }
            set {
                _header.Text = value;
            }
        }

        int IValueEditor.ID {
            get; set;
        }

        string IValueEditor.Value {
            get {
                // IsChecked is a nullable bool; a null state reads as an empty string.
                return IsChecked.ToString();
            }
            set {
                this.IsChecked = bool.Parse(value);
            }
        }

        event System.EventHandler<System.Windows.RoutedEventArgs> IValueEditor.ValueChanged {
            // ValueChanged subscribers are attached directly to the toggle's Click event.
            add {
                Click += value;
            }
            remove {
                Click -= value;
            }
        }
    }
}
