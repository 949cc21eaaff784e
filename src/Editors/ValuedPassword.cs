/*
 * Adapts a PasswordBox to the value-editor interface by wrapping it rather than deriving from it.
 * The box takes a named style from application resources, the header is kept in its Tag, and
 * password changes are re-raised as ValueChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Obralio.PuTTY.Editors
{
    internal class ValuedPassword : IValueEditor
    {
        private readonly PasswordBox _editor;
        private EventHandler<RoutedEventArgs> _valueChangedHandler;

        public ValuedPassword()
        {
            _editor = new PasswordBox
            {
                Style = (Style)Application.Current.Resources["ValuedPasswordStyle"]
            };
            _editor.PasswordChanged += (sender, args) =>
            {
                if (_valueChangedHandler != null)
                    _valueChangedHandler(this, args);
            };
        }

        public string Header
        {
            // Header is stored in Tag, so anything else written to Tag replaces it.
            get { return _editor.Tag.ToString(); }
            set { _editor.Tag = value; }
        }

        int IValueEditor.ID
        {
            get; set;
        }

        public UIElement UIElement
        {
            get { return _editor; }
        }

        public string Value
        {
            get { return _editor.Password; }
            set { _editor.Password = value; }
        }

        public event EventHandler<RoutedEventArgs> ValueChanged
        {
            add
            {
                _valueChangedHandler += value;
            }
            remove
            {
                _valueChangedHandler -= value;
            }
        }
    }
}
