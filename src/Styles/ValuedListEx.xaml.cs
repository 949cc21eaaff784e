/*
 * Tap handler for buttons in this resource dictionary: it takes the ValuedListItem from the
 * button's Tag and hands it to the nearest enclosing Editors.ValuedListEx control.
 */
using System.Windows;
using System.Windows.Input;
using Obralio.PuTTY.Editors;
using Obralio.PuTTY.Helpers;

namespace Obralio.PuTTY.Styles
{
    public partial class ValuedListEx : ResourceDictionary
    {
        public ValuedListEx()
        {
            InitializeComponent();
        }

        void PerformAction(object sender, GestureEventArgs gestureEventArgs)
        {
            var btn = (FrameworkElement)sender;
            var item = btn.Tag as ValuedListItem;
            var parent = btn.FindParentOf<Editors.ValuedListEx>();
            parent.PerformAction(item);
        }
    }
}
