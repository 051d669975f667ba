// Stands in for the macOS nib loader of MonoMac.dll: reads an Interface Builder XIB document from the
// bundle's resources, creates its objects, and connects outlets and actions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
	static class Nib
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase;

		static readonly Dictionary<string, Type> elementTypes = new Dictionary<string, Type> {
			{ "window", typeof(NSWindow) }, { "view", typeof(NSView) }, { "textField", typeof(NSTextField) },
			{ "secureTextField", typeof(NSSecureTextField) }, { "button", typeof(NSButton) },
			{ "imageView", typeof(NSImageView) }, { "progressIndicator", typeof(NSProgressIndicator) },
			{ "customObject", typeof(NSObject) },
		};

		// Loads <name>.xib with owner as File's Owner (id -2); id -3 is the application, -1 (First Responder) nil.
		internal static void Load(string name, NSObject owner)
		{
			// The XIB is read as XML at run time here; AppKit loads nib files compiled from it.
			var objects = XDocument.Load(Path.Combine(NSBundle.MainBundle.ResourcePath, name + ".xib")).Root.Element("objects");
			var created = new Dictionary<string, object> { { "-2", owner }, { "-3", NSApplication.SharedApplication } };
			foreach (var element in objects.Elements())
				Create(element, created, owner);
			// No AwakeFromNib call follows the connections here, unlike AppKit's loader.
			foreach (var connection in objects.Descendants("connections").Elements()) {
				object source, destination;
				created.TryGetValue((string)connection.Parent.Parent.Attribute("id"), out source);
				var id = (string)connection.Attribute("destination") ?? (string)connection.Attribute("target") ?? "";
				created.TryGetValue(id, out destination);
				// Only a control takes an action connection here; AppKit also sets target and
				// action on other senders such as menu items.
				var control = source as NSControl;
				if (connection.Name == "outlet" && source != null)
					SetOutlet(source, (string)connection.Attribute("property"), destination);
				else if (connection.Name == "action" && control != null) {
					control.Target = destination as NSObject;
					control.Action = new Selector((string)connection.Attribute("selector"));
				}
			}
		}

		static object Create(XElement element, Dictionary<string, object> created, NSObject owner)
		{
			var id = (string)element.Attribute("id");
			Type type;
			// Element kinds not in the table create no object here, so outlets to them are set to
			// null; AppKit's loader builds every archived object.
			if (id == null || created.ContainsKey(id) || id == "-1" || !elementTypes.TryGetValue(element.Name.LocalName, out type))
				return null;
			type = FindType((string)element.Attribute("customClass")) ?? type;
			var handleConstructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
			var obj = handleConstructor != null ? handleConstructor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true);
			created[id] = obj;

			var rect = element.Elements("rect").FirstOrDefault(r => (string)r.Attribute("key") == "frame" || (string)r.Attribute("key") == "contentRect");
			var frame = rect == null ? RectangleF.Empty : new RectangleF(Number(rect, "x"), Number(rect, "y"), Number(rect, "width"), Number(rect, "height"));
			var cell = element.Elements().FirstOrDefault(e => (string)e.Attribute("key") == "cell") ?? element;
			var title = (string)cell.Attribute("title") ?? "";
			var window = obj as NSWindow;
			if (window != null) {
				window.Owner = owner;
				window.Title = (string)element.Attribute("title") ?? "";
				var content = element.Elements("view").FirstOrDefault(e => (string)e.Attribute("key") == "contentView");
				if (content != null)
					window.ContentView = (NSView)Create(content, created, owner);
				window.SetFrame(frame, false, false);
			}
			var view = obj as NSView;
			if (view != null) {
				view.Frame = frame;
				view.Label = (string)element.Attribute("userLabel");
				foreach (var sub in element.Elements("subviews").Elements().Select(e => Create(e, created, owner)).OfType<NSView>())
					view.AddSubview(sub);
			}
			var control = obj as NSControl;
			if (control != null)
				control.Enabled = (string)cell.Attribute("enabled") != "NO" && (string)element.Attribute("enabled") != "NO";
			if (obj is NSButton)
				((NSButton)obj).Title = title;
			else if (obj is NSTextField)
				((NSTextField)obj).StringValue = title;
			var progress = obj as NSProgressIndicator;
			if (progress != null) {
				progress.Indeterminate = (string)element.Attribute("indeterminate") == "YES";
				progress.MinValue = Number(element, "minValue");
				progress.MaxValue = element.Attribute("maxValue") == null ? 100 : Number(element, "maxValue");
				progress.DoubleValue = Number(element, "doubleValue");
			}
			return obj;
		}

		static float Number(XElement element, string name)
		{
			return float.Parse((string)element.Attribute(name) ?? "0", System.Globalization.CultureInfo.InvariantCulture);
		}

		// The [Register]ed class of that name, else the host class of that name; null for none.
		static Type FindType(string name)
		{
			if (name == null)
				return null;
			var host = typeof(NSObject).Assembly;
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a == host || a.GetReferencedAssemblies().Any(r => r.Name == "MonoMac"))) {
				try {
					foreach (var type in assembly.GetTypes())
						foreach (RegisterAttribute register in type.GetCustomAttributes(typeof(RegisterAttribute), false))
							if (register.Name == name)
								return type;
				} catch (ReflectionTypeLoadException) {
				}
			}
			return host.GetType("MonoMac.AppKit." + name) ?? host.GetType("MonoMac.Foundation." + name);
		}

		// Sets the property (any access) or field of that name, searched from the most derived class up.
		static void SetOutlet(object target, string name, object value)
		{
			for (var type = target.GetType(); type != null; type = type.BaseType) {
				var property = type.GetProperty(name, Members);
				if (property != null && property.GetSetMethod(true) != null) {
					property.SetValue(target, value, null);
					return;
				}
				var field = type.GetField(name, Members);
				if (field != null) {
					field.SetValue(target, value);
					return;
				}
			}
		}
	}
}
