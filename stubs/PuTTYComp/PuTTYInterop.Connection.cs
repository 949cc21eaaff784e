// Replacement for the missing native engine, written from its callers: connections.
using System.Text;

namespace Obralio.PuTTYComp
{
	public static partial class PuTTYInterop
	{
		/// <summary>
		/// Waits up to 100 ms for something the connection queued for the UI thread.
		/// </summary>
		public static bool HasSocketEvent()
		{
			return Connection.HasEvent();
		}

		/// <summary>
		/// Runs what the connection queued (UI thread).
		/// </summary>
		public static void Tick()
		{
			Connection.Tick();
		}

		public static void SendString(string text, bool isUtf8)
		{
			Connection.Send(Encoding.UTF8.GetBytes(text ?? ""));
		}

		public static void Disconnect()
		{
			Connection.Close();
		}
	}
}
