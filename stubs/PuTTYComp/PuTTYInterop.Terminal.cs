// Replacement for the missing native engine, written from its callers: the terminal.
namespace Obralio.PuTTYComp
{
	public static partial class PuTTYInterop
	{
		/// <summary>The font size, in pixels, that a new terminal starts with.</summary>
		internal static int DefaultFontSize = 16;

		public static void SetDefaultFontSize(int size)
		{
			DefaultFontSize = size;
		}

		/// <summary>
		/// Moves the terminal's view by lines: positive towards the newest lines, negative back
		/// through the scrollback. The type (relative) and position are not used.
		/// </summary>
		public static void ScrollTerm(int type, int lines, int position)
		{
			Screen.Current.Scroll(lines);
		}

		/// <summary>
		/// The selected text, or with wholeScreen the text in view.
		/// </summary>
		public static string ReadCopiedData(bool wholeScreen)
		{
			return wholeScreen ? Screen.Current.VisibleText() : Screen.Current.SelectedText();
		}
	}
}
