/*
 * A TextBox that acts as a value editor: Value maps straight to Text, Header is a dependency
 * property, and every TextChanged is re-raised as ValueChanged with the text box as sender.
 * Setting Value from code also changes Text, so subscribers hear programmatic changes too.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Obralio.PuTTY.Editors
{
    public class ValuedTextBox : TextBox, IValueEditor
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(string), typeof(ValuedTextBox), new PropertyMetadata(""));
            
        private EventHandler<RoutedEventArgs> _valueChangedHandler;

        public ValuedTextBox()
        {
            TextChanged += (sender, args) =>
            {
                if (_valueChangedHandler != null)
                    _valueChangedHandler(sender, args);
            };
        }

        public string Header
        {
            get { return GetValue(HeaderProperty).ToString(); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Kept as plain per-instance storage; the editor never reads it itself.
        /// </summary>
        int IValueEditor.ID
        {
            get; set;
        }

        UIElement IValueEditor.UIElement
        {
            get { return this; }
        }

        string IValueEditor.Value
        {
            get { return Text; }
            set { Text = value; }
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
