/*
 * Exercises the Storage singleton directly against IsolatedStorageSettings, seeding the PuTTY
 * settings entry before Storage.Instance is first read so that its start-up handling of stored
 * keys can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The app's Storage through IsolatedStorageSettings, in process, without the app started.
	/// </summary>
	public class StorageTests
	{
		[Fact]
		public void SessionsAreStoredUnderTheirPrefixAndTheEmptyOneIsDroppedAtStart()
		{
			// A fresh XDG_DATA_HOME under the temp directory gives this run an empty settings
			// location.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "putty-storage-" + Guid.NewGuid()));
			var settings = IsolatedStorageSettings.ApplicationSettings;
			// The seed holds a key with an empty session name next to a real one; only home is
			// expected to be found.
			settings["PuTTY"] = new Dictionary<string, Dictionary<string, object>>
			{
				{ "Session.", new Dictionary<string, object>() },
				{ "Session.home", new Dictionary<string, object> { { "Host", "home.example" } } },
			};

			var storage = Storage.Instance;

			Assert.Equal("home", storage.FindSessionName(0));
			// FindSessionName returns an empty string past the last session; HostKeys, written
			// below, is not a session, so only two names appear.
			Assert.Equal("", storage.FindSessionName(1));
			storage.WriteStorage("Session.work", new Dictionary<string, object> { { "Port", 2222 } });
			storage.WriteStorage("HostKeys", new Dictionary<string, object>());
			// The order of found names is not asserted, so they are sorted before comparing.
			Assert.Equal(new[] { "home", "work" }, new[] { storage.FindSessionName(0), storage.FindSessionName(1) }.OrderBy(name => name));
			Assert.Equal("", storage.FindSessionName(2));
			Assert.Equal(2222, storage.OpenStorageKey("Session.work")["Port"]);
			Assert.Empty(storage.OpenStorageKey("Session.none"));

			storage.DeleteStorage("Session.home");
			Assert.Equal("work", storage.FindSessionName(0));
			// The dictionary is read back from the settings object, so the deletion and the
			// dropped empty key must show there too.
			var saved = (Dictionary<string, Dictionary<string, object>>)settings["PuTTY"];
			Assert.False(saved.ContainsKey("Session."));
			Assert.False(saved.ContainsKey("Session.home"));
		}
	}
}
