// Stands in for MonoMac.Foundation.NSUrl (the macOS host's URL object).
using System;
using System.IO;

namespace MonoMac.Foundation
{
	public class NSUrl : NSObject
	{
		public NSUrl(string urlString) { AbsoluteString = urlString; }

		public NSUrl(IntPtr handle) : base(handle) { }

		// Like the host, a folder's file URL ends with '/'.
		public static NSUrl FromFilename(string path)
		{
			if (Directory.Exists(path) && !path.EndsWith("/"))
				path += "/";
			return new NSUrl("file://" + Uri.EscapeUriString(path));
		}

		public string AbsoluteString { get; private set; }

		public string Path
		{
			get
			{
				var path = Uri.UnescapeDataString(new Uri(AbsoluteString).AbsolutePath);
				return path.Length > 1 ? path.TrimEnd('/') : path;
			}
		}

		public override string ToString() { return AbsoluteString; }
	}
}
