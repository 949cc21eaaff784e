// Stands in for System.IO.IsolatedStorage.IsolatedStorageSettings: the app's settings, saved with
// DataContractSerializer to a file in the real .NET isolated store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace System.IO.IsolatedStorage
{
	public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
	{
		private const string FileName = "__ApplicationSettings";

		// The value types the app keeps besides the primitive ones.
		private static readonly Type[] KnownTypes =
		{
			typeof(Dictionary<string, Dictionary<string, object>>), typeof(Dictionary<string, object>), typeof(string[])
		};

		private static IsolatedStorageSettings applicationSettings;
		private readonly Dictionary<string, object> values;

		private IsolatedStorageSettings(Dictionary<string, object> values)
		{
			this.values = values;
		}

		public static IsolatedStorageSettings ApplicationSettings
		{
			get
			{
				lock (KnownTypes)
					return applicationSettings ?? (applicationSettings = new IsolatedStorageSettings(Load()));
			}
		}

		public object this[string key]
		{
			get { return values[key]; }
			set { values[key] = value; }
		}

		public int Count { get { return values.Count; } }
		public ICollection<string> Keys { get { return values.Keys; } }
		public ICollection<object> Values { get { return values.Values; } }

		public void Add(string key, object value) { values.Add(key, value); }
		public bool Contains(string key) { return values.ContainsKey(key); }
		public bool Remove(string key) { return values.Remove(key); }
		public void Clear() { values.Clear(); }

		public bool TryGetValue<T>(string key, out T value)
		{
			object o;
			if (values.TryGetValue(key, out o) && o is T)
			{
				value = (T)o;
				return true;
			}
			value = default(T);
			return false;
		}

		public void Save()
		{
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
			using (var stream = store.CreateFile(FileName))
				Serializer().WriteObject(stream, values);
		}

		private static Dictionary<string, object> Load()
		{
			try
			{
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (!store.FileExists(FileName))
						return new Dictionary<string, object>();
					using (var stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
						return (Dictionary<string, object>)Serializer().ReadObject(stream);
				}
			}
			catch (SerializationException)
			{
				return new Dictionary<string, object>();
			}
		}

		private static DataContractSerializer Serializer()
		{
			// Only the types in KnownTypes, besides primitives, can be saved here; the phone's
			// settings take their known types from the stored values themselves.
			return new DataContractSerializer(typeof(Dictionary<string, object>), KnownTypes);
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return values.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return values.GetEnumerator(); }
	}
}
