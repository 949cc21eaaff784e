/*
 * A list box whose items each pair display text with an integer value, exposed through both the
 * list-editor and value-editor interfaces. Items live in a private observable collection bound as
 * ItemsSource, so adding, removing and clearing through the interface update the view directly.
 * The string Value reads and writes the selected item's text, while SelectedValue reads its
 * integer. Selection changes are forwarded to ValueChanged subscribers, and PerformAction hands
 * the editor's ID to the interop layer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obralio.PuTTYComp;

namespace Obralio.PuTTY.Editors
{
    public class ValuedListEx : ListBox, IListEditor, IValueEditor
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(string), typeof(ValuedListEx), new PropertyMetadata(""));
        private readonly ObservableCollection<ValuedListItem> _items = new ObservableCollection<ValuedListItem>();
        private EventHandler<RoutedEventArgs> _valueChanged;

        public ValuedListEx()
        {
            SelectionChanged += OnSelectionChanged;
            ItemsSource = _items;
        }

        public string Header
        {
            get { return GetValue(HeaderProperty).ToString(); }
            set { SetValue(HeaderProperty, value); }
        }

        public int ID { get; set; }

        UIElement IValueEditor.UIElement
        {
            get { return this; }
        }

        string IValueEditor.Value
        {
            get
            {
                return SelectedItem == null ? string.Empty : ((ValuedListItem) SelectedItem).Content;
            }
            set
            {
                // FirstOrDefault takes the first item with exactly equal text, so duplicate texts
                // always select the earliest; with no match it yields null, IndexOf returns -1,
                // and selection is cleared.
                SelectedIndex = _items.IndexOf(_items.FirstOrDefault(item => item.Content == value));
            }
        }

        public event EventHandler<RoutedEventArgs> ValueChanged
        {
            add { _valueChanged += value; }
            remove { _valueChanged -= value; }
        }

        void IListEditor.AddListItem(string text, int value)
        {
            // Each item copies ActionImage as it is when added, so items added before ActionImage
            // is set keep the default image chosen by ValuedListItem.
            _items.Add(new ValuedListItem(ActionImage) { Content = text, Value = value });
        }

        int IListEditor.SelectedValue
        {
            // Returns -1 when nothing is selected, which callers must tell apart from a real item
            // value.
            get { return SelectedItem == null ? -1 : ((ValuedListItem) SelectedItem).Value; }
        }

        bool IListEditor.IsItemSelected(int index)
        {
            return SelectedIndex == index;
        }

        void IListEditor.RemoveListItem(int index)
        {
            _items.RemoveAt(index);
        }

        public void SelectItem(int index)
        {
            SelectedIndex = index;
        }

        void IListEditor.ClearItems()
        {
            _items.Clear();
        }

        public void PerformAction(ValuedListItem item)
        {
            // Only the editor's ID reaches the interop call, so every item leads to the same call.
            PuTTYInterop.InvokeControlAux(ID);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Forwards only when the selection really gained or lost items and a handler is
            // attached; the sender passed on is the list box itself.
            if ((args.AddedItems.Count > 0 || args.RemovedItems.Count > 0) && _valueChanged != null)
                _valueChanged(sender, args);
        }

        public Uri ActionImage { get; set; }

        int IListEditor.SelectedIndex
        {
            get { return SelectedIndex; }
        }
    }

    public class ValuedListItem
    {
        public ValuedListItem(Uri actionImage = null)
        {
            // A null image falls back to a relative asset path, so ActionImage is never null.
            ActionImage = actionImage ?? new Uri("/Assets/appbar/cancel.png", UriKind.Relative);
        }

        public string Content { get; set; }

        public int Value { get; set; }
        public Uri ActionImage { get; private set; }
    }
}
