// Stands in for the phone's WinRT storage: Windows.Storage folders and files (plain folders on disk; async calls
// complete at once), the installed package's folder and the shared files handed over by the file association.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
	public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

	public enum NameCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists }

	public sealed class ApplicationData
	{
		private static readonly ApplicationData current = new ApplicationData();

		public static ApplicationData Current { get { return current; } }

		// $XDG_DATA_HOME/PuTTYPhone (the stand-in phone's own data).
		internal static string DataRoot
		{
			get { return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PuTTYPhone"); }
		}

		public StorageFolder LocalFolder
		{
			get
			{
				var path = IOPath.Combine(DataRoot, "Local");
				Directory.CreateDirectory(path);
				return new StorageFolder(path);
			}
		}
	}

	public sealed class StorageFolder
	{
		internal StorageFolder(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }
		public string Name { get { return IOPath.GetFileName(Path); } }

		// WinRT names may hold backslashes ("Assets\pins").
		private string Child(string name)
		{
			return IOPath.Combine(Path, name.Replace('\\', '/'));
		}

		private string Free(string name, bool folder)
		{
			var path = Child(name);
			var stem = IOPath.GetFileNameWithoutExtension(name);
			var ext = folder ? "" : IOPath.GetExtension(name);
			for (var i = 2; File.Exists(path) || Directory.Exists(path); i++)
				path = Child(stem + " (" + i + ")" + ext);
			return path;
		}

		public Task<StorageFolder> CreateFolderAsync(string desiredName)
		{
			return CreateFolderAsync(desiredName, CreationCollisionOption.FailIfExists);
		}

		public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
		{
			var path = Child(desiredName);
			if (Directory.Exists(path))
			{
				if (options == CreationCollisionOption.FailIfExists)
					throw new IOException("Cannot create a file when that file already exists: " + desiredName);
				if (options == CreationCollisionOption.ReplaceExisting)
					Directory.Delete(path, true);
				else if (options == CreationCollisionOption.GenerateUniqueName)
					path = Free(desiredName, true);
			}
			Directory.CreateDirectory(path);
			return Task.FromResult(new StorageFolder(path));
		}

		public Task<StorageFolder> GetFolderAsync(string name)
		{
			var path = Child(name);
			if (!Directory.Exists(path))
				throw new FileNotFoundException("The system cannot find the file specified: " + name, path);
			return Task.FromResult(new StorageFolder(path));
		}

		public Task<StorageFile> GetFileAsync(string name)
		{
			var path = Child(name);
			if (!File.Exists(path))
				throw new FileNotFoundException("The system cannot find the file specified: " + name, path);
			return Task.FromResult(new StorageFile(path));
		}

		// The files, by name.
		public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
		{
			IReadOnlyList<StorageFile> files = Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => new StorageFile(f)).ToList();
			return Task.FromResult(files);
		}

		public Task<StorageFile> CreateFileAsync(string desiredName)
		{
			return CreateFileAsync(desiredName, CreationCollisionOption.FailIfExists);
		}

		public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
		{
			var path = Child(desiredName);
			if (File.Exists(path))
			{
				if (options == CreationCollisionOption.FailIfExists)
					throw new IOException("Cannot create a file when that file already exists: " + desiredName);
				if (options == CreationCollisionOption.GenerateUniqueName)
					path = Free(desiredName, false);
				else if (options == CreationCollisionOption.OpenIfExists)
					return Task.FromResult(new StorageFile(path));
			}
			File.WriteAllBytes(path, new byte[0]);
			return Task.FromResult(new StorageFile(path));
		}

		public Task DeleteAsync()
		{
			Directory.Delete(Path, true);
			return Task.CompletedTask;
		}
	}

	public sealed class StorageFile
	{
		internal StorageFile(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }
		public string Name { get { return IOPath.GetFileName(Path); } }

		public Task DeleteAsync()
		{
			File.Delete(Path);
			return Task.CompletedTask;
		}
	}
}

namespace Windows.Storage.Pickers
{
	// Named by the app's usings only; the phone's file picker is not used.
	public sealed class FileOpenPicker
	{
	}
}

namespace Windows.ApplicationModel
{
	public sealed class Package
	{
		private static readonly Package current = new Package();

		public static Package Current { get { return current; } }

		// The app's output folder (where PuTTY.dll and its Assets are).
		public StorageFolder InstalledLocation
		{
			get { return new StorageFolder(AppFolder); }
		}

		internal static string AppFolder
		{
			get
			{
				var app = global::System.Windows.Application.Current;
				var location = app != null ? app.GetType().Assembly.Location : "";
				return string.IsNullOrEmpty(location) ? AppContext.BaseDirectory : Path.GetDirectoryName(location);
			}
		}
	}
}

namespace Windows.Phone.Storage.SharedAccess
{
	// Files handed to the app by another one (the console phone's "share FILE"), by token.
	public static class SharedStorageAccessManager
	{
		private static readonly Dictionary<string, string> files = new Dictionary<string, string>();

		internal static string Register(string path)
		{
			var token = Guid.NewGuid().ToString("N");
			lock (files)
				files[token] = Path.GetFullPath(path);
			return token;
		}

		private static string Find(string fileToken)
		{
			lock (files)
			{
				string path;
				if (fileToken == null || !files.TryGetValue(fileToken, out path))
					throw new FileNotFoundException("No shared file for the token " + fileToken);
				return path;
			}
		}

		public static string GetSharedFileName(string fileToken)
		{
			return Path.GetFileName(Find(fileToken));
		}

		public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string fileToken)
		{
			var source = Find(fileToken);
			var creation = option == NameCollisionOption.ReplaceExisting ? CreationCollisionOption.ReplaceExisting
				: option == NameCollisionOption.GenerateUniqueName ? CreationCollisionOption.GenerateUniqueName
				: CreationCollisionOption.FailIfExists;
			// The folder's name-collision rules apply, so FailIfExists throws here at the call;
			// the copy then overwrites the empty file just made.
			var file = destinationFolder.CreateFileAsync(desiredNewName, creation).Result;
			File.Copy(source, file.Path, true);
			return Task.FromResult(file);
		}
	}
}

namespace System
{
	// Stands in for the WinRT async operations' AsTask(): here they are already tasks.
	public static class WindowsRuntimeSystemExtensions
	{
		public static Task<T> AsTask<T>(this Task<T> operation)
		{
			return operation;
		}
	}
}
