/*
 * Setting editor for a key file: a header sits above a button whose caption is decoded from the
 * stored path. Tapping the button writes the current value, converted with ToKeyName, and this
 * editor's ID into static fields on KeySelection and then navigates to its page. Setting Value
 * updates the caption and raises ValueChanged.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY.Editors
{
    /// <summary>
    /// Editor for a key file setting; the stored value is a path whose file name, without
    /// extension, is Base64 of the UTF-8 display name, with '_' for '/'.
    /// </summary>
    class KeySelector : IValueEditor
    {
        private readonly StackPanel _panel;
        private readonly TextBlock _header;
        private readonly Button _button;
        private string _value;

        public KeySelector()
        {
            _panel = new StackPanel();
            _header = new TextBlock() {
                FontSize = (double) Application.Current.Resources["PhoneFontSizeNormal"],
                Foreground = (Brush) Application.Current.Resources["PhoneSubtleBrush"],
                Margin = new Thickness(12, 12, 12, 0),
            };

            _button = new Button() {HorizontalContentAlignment = HorizontalAlignment.Left, Content=AppResources.NoneSelected};

            _panel.Children.Add(_header);
            _panel.Children.Add(_button);

            _button.Click += OnButtonClick;
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Both static fields are written before Navigate is called.
            KeySelection.SelectedKey = KeySelection.ToKeyName(Value);
            KeySelection.TargetInteropId = ID;
            Hub.Instance.Navigate("/KeySelection.xaml");
        }

        string IValueEditor.Header {
            get { return _header.Text; }
            set { _header.Text = value; }
        }

        public int ID {
            get;
            set;
        }

        UIElement IValueEditor.UIElement {
            get { return _panel;  }
        }

        public string Value {
            get { return _value; }
            set {
                _value = value;
                // Null or empty means no key, and the caption falls back to the none-selected
                // text.
                if (string.IsNullOrEmpty(value)) {
                    _button.Content = AppResources.NoneSelected;
                } else {
                    // The file name is taken without folder or extension, each '_' is turned back
                    // into '/', and the result is Base64-decoded and read as UTF-8. A name that is
                    // not valid Base64 makes FromBase64String throw after _value is already
                    // stored, so no event is raised.
                    var bytes = System.Convert.FromBase64String(Path.GetFileNameWithoutExtension(value).Replace('_', '/'));
                    _button.Content = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }

                // Raised on every assignment, even when the value is the same, with this editor as
                // sender.
                if (ValueChanged != null) {
                    ValueChanged(this, new RoutedEventArgs());
                }
            }
        }

        public event System.EventHandler<System.Windows.RoutedEventArgs> ValueChanged;
    }
}
