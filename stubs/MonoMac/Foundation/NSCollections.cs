// Stands in for the MonoMac.Foundation collections and values (NSArray, NSDictionary, NSValue) of MonoMac.dll.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MonoMac.Foundation
{
	// A wrapped native array; the stand-in has no native arrays, so it is empty.
	public class NSArray : NSObject
	{
		public NSArray(IntPtr handle) : base(handle) { }

		public uint Count { get { return 0; } }

		public IntPtr ValueAt(uint index) { return IntPtr.Zero; }
	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<string, NSObject> Items = new Dictionary<string, NSObject>();

		internal NSObject this[NSString key] {
			get { NSObject value; return Items.TryGetValue(key.ToString(), out value) ? value : null; }
		}
	}

	public class NSMutableDictionary : NSDictionary
	{
		public void SetValueForKey(NSObject value, NSString key) { Items[key.ToString()] = value; }
	}

	public class NSValue : NSObject
	{
		public static NSValue FromRectangleF(RectangleF rect) { return new NSValue { RectangleFValue = rect }; }

		public RectangleF RectangleFValue { get; private set; }
	}
}
