// Stands in for MonoMac.Foundation.NSBundle (the app bundle: resources, Info.plist, localized strings) of MonoMac.dll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MonoMac.Foundation
{
	public class NSBundle : NSObject
	{
		public static readonly NSBundle MainBundle = new NSBundle();

		Dictionary<string, string> strings;

		public string ResourcePath {
			// The program's own folder (the bundle's Contents/MacOS when run from there), unlike
			// the host, where this is Contents/Resources.
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'); }
		}

		public string BundlePath {
			get { return Path.GetFullPath(Path.Combine(ResourcePath, "../..")); }
		}

		public NSUrl BundleUrl {
			get { return NSUrl.FromFilename(BundlePath); }
		}

		// A string value of Info.plist (Contents/Info.plist, else next to the program); null when missing.
		internal string InfoValue(string key)
		{
			var file = Path.Combine(ResourcePath, "../Info.plist");
			if (!File.Exists(file))
				file = Path.Combine(ResourcePath, "Info.plist");
			if (!File.Exists(file))
				return null;
			var keyElement = XDocument.Load(file).Descendants("key").FirstOrDefault(k => k.Value == key);
			var value = keyElement == null ? null : keyElement.ElementsAfterSelf().FirstOrDefault();
			return value == null ? null : value.Value;
		}

		// The value from en.lproj/Localizable.strings; the key itself when missing.
		public string LocalizedString(string key, string comment)
		{
			lock (this) {
				if (strings == null)
					strings = ReadStrings(Path.Combine(ResourcePath, "en.lproj/Localizable.strings"));
			}
			string value;
			return strings.TryGetValue(key, out value) ? value : key;
		}

		// Parses `"key" = "value";` entries with \" \\ \n escapes and /* */ or // comments.
		static Dictionary<string, string> ReadStrings(string file)
		{
			var result = new Dictionary<string, string>();
			if (!File.Exists(file))
				return result;
			var s = File.ReadAllText(file);
			int i = 0;
			string key = null;
			while (i < s.Length) {
				char c = s[i];
				if (s.IndexOf("/*", i, Math.Min(2, s.Length - i), StringComparison.Ordinal) == i) {
					int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? s.Length : end + 2;
				} else if (s.IndexOf("//", i, Math.Min(2, s.Length - i), StringComparison.Ordinal) == i) {
					int end = s.IndexOf('\n', i);
					i = end < 0 ? s.Length : end;
				} else if (c == '"') {
					var text = new StringBuilder();
					for (i++; i < s.Length && s[i] != '"'; i++) {
						if (s[i] == '\\' && i + 1 < s.Length) {
							i++;
							// Only \n and \t are decoded; any other escaped character is kept as
							// written, so the host's \U escapes stay undecoded here.
							text.Append(s[i] == 'n' ? '\n' : s[i] == 't' ? '\t' : s[i]);
						} else
							text.Append(s[i]);
					}
					i++;
					if (key == null)
						key = text.ToString();
					else {
						result[key] = text.ToString();
						key = null;
					}
				} else {
					if (c == ';')
						key = null;
					i++;
				}
			}
			return result;
		}
	}
}
