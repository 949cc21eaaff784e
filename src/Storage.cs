/*
 * Keeps PuTTY settings in the application's isolated storage as one dictionary of named nodes,
 * each mapping strings to objects. The single instance is built on first use, loads any saved
 * data, registers itself through PuTTYStorage.Init and removes the "Session." entry. Each write or
 * delete stores the whole dictionary again and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using Obralio.PuTTYComp;

namespace Obralio.PuTTY
{
    /// <summary>
    /// Provides persistent storage for PuTTY settings.
    /// </summary>
    public class Storage : IPuTTYStorage
    {
        public static Storage Instance { get { return StorageInstance; } }

        public static void EnsureInstance()
        {
            // already initialized when StorageInstance referenced
            var temp = StorageInstance;
        }

        static readonly Storage StorageInstance = new Storage();

        const string SessionPrefix = "Session.";

        readonly IsolatedStorageSettings _userSettings = IsolatedStorageSettings.ApplicationSettings;
        readonly Dictionary<string, Dictionary<string, object>> _settings;

        Storage()
        {
            if (_userSettings.Contains("PuTTY"))
            {
                _settings = _userSettings["PuTTY"] as Dictionary<string, Dictionary<string, object>>;
            }
            else
            {
                _settings = new Dictionary<string, Dictionary<string, object>>();
            }

            PuTTYStorage.Init(this);

            // delete existing user sessions because PuTTY meddles with them when starting new ones
            DeleteStorage(SessionPrefix);
        }

        private void Flush()
        {
            _userSettings["PuTTY"] = _settings;
            _userSettings.Save();
        }

        public IDictionary<string, object> OpenStorageKey(string name)
        {
            Dictionary<string, object> ret;
            // A missing name yields a new empty dictionary that is not added to _settings, so its
            // changes last only if passed to WriteStorage.
            return _settings.TryGetValue(name, out ret) ? ret : new Dictionary<string, object>();
        }

        public void WriteStorage(string name, IDictionary<string, object> node)
        {
            _settings[name] = node as Dictionary<string, object>;
            Flush();
        }

        public void DeleteStorage(string name)
        {
            // A null or empty name removes the whole saved "PuTTY" entry, but _settings in memory
            // stays unchanged.
            if (!string.IsNullOrEmpty(name))
            {
                _settings.Remove(name);
                Flush();
            }
            else
            {
                _userSettings.Remove("PuTTY");
                _userSettings.Save();
            }
        }

        public string FindSessionName(int index)
        {
            // Names follow dictionary order, with the prefix stripped. With keys "Session.a",
            // "Other" and "Session.b", index 1 gives "b" and index 2 gives "".
            var query = _settings.Keys
                .Where(key => key.StartsWith(SessionPrefix))
                .Select(key => key.Substring(SessionPrefix.Length));
            return query.ElementAtOrDefault(index) ?? "";
        }
    }
}
