/*
 * Describes an editor with a header, an integer ID, a string value, the UI element to show, and a
 * change event.
 */
namespace Obralio.PuTTY.Editors {
    using System.Windows;
    using Obralio.PuTTY.Annotations;

    public interface IValueEditor {
        string Header { [UsedImplicitly] get; [UsedImplicitly] set; }

        int ID { [UsedImplicitly] get; [UsedImplicitly] set; }

        UIElement UIElement { [UsedImplicitly] get; }

        string Value { [UsedImplicitly] get; [UsedImplicitly] set; }

        event System.EventHandler<RoutedEventArgs> ValueChanged;
    }
}
