// Stand-in for the missing native engine's callback interface, written from its implementer, Hub.
namespace Obralio.PuTTYComp
{
	/// <summary>
	/// The callbacks through which the engine builds and reads the app's settings controls and
	/// reports its state. Implemented by the app's Hub and handed in through PuTTYInterop.Link.
	/// </summary>
	public interface IPuTTYInterop
	{
		void CreateSettingSection(int level, string text, string path);
		void CreateLabel(int container, int id, string text);
		void CreateGenericSetting(int container, int id, string label, EControlType type, ConfigId setting);
		void CreateCheckbox(int container, int id, string label, ConfigId setting);
		void SetTextValue(int id, string value);
		string GetTextValue(int id);
		void AddListItem(int id, string text, int value);
		bool GetChecked(int id);
		void SetChecked(int id, bool value);
		int GetSelectedItem(int id, out int value);
		bool IsListItemSelected(int id, int index);
		void RemoveListItem(int id, int index);
		void SelectItem(int id, int index);
		void UpdateLabel(int id, string text);
		void ClearItems(int id);
		bool ShowMessageBox(string text, string caption, bool allowCancel);
		void Navigate(string path);
		void UpdateStatus(bool isRunning);
		byte[] GetRandomBytes(int len);
		void MaskInput(bool mask);
		void SetIsConnected(bool connected);
		void DoBeep();
		void EnableSocketMonitor(bool enable);
		void ScheduleTimer(ulong when);
	}
}
