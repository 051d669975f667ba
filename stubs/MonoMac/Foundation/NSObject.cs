// Stands in for MonoMac.Foundation.NSObject (the Objective-C object base), NSAction and the binding attributes of MonoMac.dll.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;

namespace MonoMac.Foundation
{
	public delegate void NSAction();

	public class NSObject : IDisposable
	{
		public IntPtr Handle;

		public NSObject() { }
		public NSObject(IntPtr handle) { Handle = handle; }
		public NSObject(NSCoder coder) { }

		// Runs the [Export]ed method at once on the main thread, else on the main loop and waits for it.
		public void InvokeOnMainThread(Selector sel, NSObject obj)
		{
			NSApplication.Send(() => Perform(this, sel, obj));
		}

		public void InvokeOnMainThread(NSAction action)
		{
			NSApplication.Send(() => action());
		}

		// Calls the method a selector names on target ([Export]/[Action], private ones too); false when none.
		internal static bool Perform(object target, Selector sel, NSObject arg)
		{
			if (target == null || sel == null)
				return false;
			for (var t = target.GetType(); t != null; t = t.BaseType)
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					foreach (ExportAttribute e in m.GetCustomAttributes(typeof(ExportAttribute), false))
						if (e.Selector == sel.Name) {
							try {
								m.Invoke(target, m.GetParameters().Length == 0 ? null : new object[] { arg });
							} catch (TargetInvocationException ex) {
								ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
							}
							return true;
						}
			return false;
		}

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
	}

	public class NSCoder : NSObject { }

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) { Selector = selector; }
		public string Selector { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute(string selector) : base(selector) { }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class OutletAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; private set; }
	}
}
