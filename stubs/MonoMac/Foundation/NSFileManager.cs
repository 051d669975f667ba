// Stands in for MonoMac.Foundation.NSFileManager (the macOS host's file system access).
using System;
using System.IO;
using System.Linq;

namespace MonoMac.Foundation
{
	[Flags]
	public enum NSVolumeEnumerationOptions : ulong
	{
		None = 0,
		SkipHiddenVolumes = 2,
	}

	public class NSFileManager : NSObject
	{
		public static readonly NSFileManager DefaultManager = new NSFileManager();

		public bool FileExists(string path) { return File.Exists(path) || Directory.Exists(path); }

		public bool CreateDirectory(string path, bool createIntermediates, NSDictionary attributes, out NSError error)
		{
			// Parents are always created and attributes ignored; the host fails on a missing
			// parent when createIntermediates is false.
			return Try(() => Directory.CreateDirectory(path), out error);
		}

		public bool Remove(string path, out NSError error)
		{
			return Try(() => {
				if (Directory.Exists(path))
					Directory.Delete(path, true);
				else if (File.Exists(path))
					File.Delete(path);
				else
					throw new FileNotFoundException("No such file or directory: " + path);
			}, out error);
		}

		// Copies a file or a whole folder; fails when the target exists. Mono's File.Copy keeps the exec bit.
		public bool Copy(string source, string destination, out NSError error)
		{
			return Try(() => {
				if (FileExists(destination))
					throw new IOException("File exists: " + destination);
				CopyTree(source, destination);
			}, out error);
		}

		static void CopyTree(string source, string destination)
		{
			if (!Directory.Exists(source)) {
				File.Copy(source, destination);
				return;
			}
			Directory.CreateDirectory(destination);
			foreach (var entry in Directory.GetFileSystemEntries(source))
				CopyTree(entry, Path.Combine(destination, Path.GetFileName(entry)));
		}

		// The root volume and every folder under /Volumes.
		public NSUrl[] GetMountedVolumes(NSArray properties, NSVolumeEnumerationOptions options)
		{
			// Properties are ignored and each /Volumes folder counts as a volume; the host lists
			// mounted file systems.
			var folders = Directory.Exists("/Volumes") ? Directory.GetDirectories("/Volumes") : new string[0];
			bool skipHidden = (options & NSVolumeEnumerationOptions.SkipHiddenVolumes) != 0;
			return new[] { "/" }.Concat(folders.Where(f => !skipHidden || !Path.GetFileName(f).StartsWith(".")))
				.Select(NSUrl.FromFilename).ToArray();
		}

		static bool Try(Action action, out NSError error)
		{
			try {
				action();
				error = null;
				return true;
			}
			catch (Exception e) {
				error = new NSError(e.Message);
				return false;
			}
		}
	}
}
