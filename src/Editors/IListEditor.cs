/*
 * Extends the value editor contract with a list of text items carrying integer values, selected by
 * index.
 */
namespace Obralio.PuTTY.Editors {

    internal interface IListEditor : IValueEditor {

        void AddListItem(string text, int value);

        int SelectedValue { get; }

        int SelectedIndex { get; }

        bool IsItemSelected(int index);

        void RemoveListItem(int index);

        void SelectItem(int index);

        void ClearItems();
    }
}
