/*
 * Button editor. A click first runs normal Button handling and then invokes the native control
 * with the stored ID. The header is the button content and the value lives in Tag. It never raises
 * ValueChanged, because adding or removing a handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obralio.PuTTY.Editors
{
    class ValuedButton : Button, IValueEditor
    {
        private int _id;

        protected override void OnClick()
        {
            base.OnClick();

            PuTTYComp.PuTTYInterop.InvokeControl(_id);
        }

        public string Header {
            get {
                return this.Content.ToString();
            }
            set {
                this.Content = value;
            }
        }

        int IValueEditor.ID {
            get { return _id; }
            set {
                _id = value;
            }
        }

        UIElement IValueEditor.UIElement {
            get { return this; }
        }

        string IValueEditor.Value {
            get { return this.Tag.ToString(); }
            set { this.Tag = value; }
        }

        event System.EventHandler<System.Windows.RoutedEventArgs> IValueEditor.ValueChanged {
            add { }
            remove { }
        }
    }
}
