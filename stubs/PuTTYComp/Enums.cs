// Stand-in for the missing native engine's enums, written from their callers.
namespace Obralio.PuTTYComp
{
	/// <summary>
	/// The kind of editor the engine asks the app to build for a setting.
	/// </summary>
	public enum EControlType
	{
		EditBox,
		Password,
		DropDownList,
		RadioButtons,
		ListBox,
		FileSelection,
		PushButton,
		StaticText,
		UpDownControl
	}

	/// <summary>
	/// Identifies what a control edits; the app gives the key file its own editor.
	/// </summary>
	public enum ConfigId
	{
		None,
		Host,
		Port,
		Protocol,
		UserName,
		KeyboardInteractive,
		KeyFile,
		PortForwardings,
		SessionName,
		SessionList,
		LoadSession,
		SaveSession,
		DeleteSession,
		Open,
		NewTunnel,
		AddTunnel,
		TunnelSourcePort,
		TunnelDestination,
		TunnelDirection
	}

	/// <summary>
	/// Touch states reported to the terminal for selecting text.
	/// </summary>
	public enum MouseState
	{
		DownLeft,
		Drag,
		Up
	}
}
