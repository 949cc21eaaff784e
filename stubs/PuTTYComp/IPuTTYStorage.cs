// Stand-in for the missing native engine's storage interface, written from its implementer, Storage.
using System.Collections.Generic;

namespace Obralio.PuTTYComp
{
	/// <summary>
	/// Persistent storage the engine keeps its sessions and host keys in, one dictionary per key.
	/// </summary>
	public interface IPuTTYStorage
	{
		IDictionary<string, object> OpenStorageKey(string name);
		void WriteStorage(string name, IDictionary<string, object> node);
		void DeleteStorage(string name);
		string FindSessionName(int index);
	}

	/// <summary>
	/// Keeps the storage the app hands in at start-up.
	/// </summary>
	public static class PuTTYStorage
	{
		internal static IPuTTYStorage Storage { get; private set; }

		public static void Init(IPuTTYStorage storage)
		{
			Storage = storage;
		}
	}
}
