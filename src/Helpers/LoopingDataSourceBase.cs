using System;
using System.Windows.Controls;
using Microsoft.Phone.Controls.Primitives;

namespace Obralio.PuTTY.Helpers
{
    /// <summary>
    /// Base for toolkit LoopingSelector sources. Subclasses supply navigation, and this class keeps
    /// the selection and raises its change event.
    /// </summary>
    public abstract class LoopingDataSourceBase : ILoopingSelectorDataSource
    {
        private object _selectedItem;

        /// <summary>
        /// Gets the item that comes after the specified item.
        /// </summary>
        /// <param name="relativeTo">
        /// The item that the returned item comes after. If this parameter is null, returns the first item of the collection.
        /// </param>
        /// <returns>The item that comes after the specified item.</returns>
        public abstract object GetNext(object relativeTo);

        /// <summary>
        /// Gets the item that comes before the specified item.
        /// </summary>
        /// <param name="relativeTo">
        /// The item that the returned item comes before. If this parameter is null, returns the last item of the collection.
        /// </param>
        /// <returns>The item that comes before the specified item.</returns>
        public abstract object GetPrevious(object relativeTo);

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        /// <returns>The selected item.</returns>
        public object SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // object.Equals handles null on either side. Assigning an equal item raises no
                // event.
                if (!object.Equals(_selectedItem, value))
                {
                    var oldValue = _selectedItem;
                    _selectedItem = value;
                    OnSelectionChanged(oldValue, _selectedItem);
                }
            }
        }

        /// <summary>
        /// Raised when the value of the <see cref="P:Obralio.PuTTY.Helpers.LoopingDataSourceBase.SelectedItem"/> property changes.
        /// </summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Raises the <see cref="E:SelectionChanged"/> event.
        /// </summary>
        /// <param name="oldSelectedItem">The old selected item.</param>
        /// <param name="newSelectedItem">The new selected item.</param>
        protected virtual void OnSelectionChanged(object oldSelectedItem, object newSelectedItem)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // a null delegate.
            var changed = SelectionChanged;
            if (changed != null)
            {
                // One removed and one added item. Either may be null, as with the old item on the
                // first selection.
                changed(this, new SelectionChangedEventArgs(new[] { oldSelectedItem }, new[] { newSelectedItem }));
            }
        }
    }
}
