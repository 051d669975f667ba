// Stands in for MonoMac.ObjCRuntime.Dlfcn (the macOS host's dynamic loader access).
using System;
using System.Runtime.InteropServices;
using MonoMac.Foundation;

namespace MonoMac.ObjCRuntime
{
	public static class Dlfcn
	{
		[DllImport("libdl.so.2", EntryPoint = "dlopen")]
		static extern IntPtr DlOpen(string path, int mode);

		[DllImport("libdl.so.2")]
		static extern IntPtr dlsym(IntPtr handle, string symbol);

		// IntPtr.Zero when the library is missing; the host treats a mode without RTLD_LAZY/RTLD_NOW as lazy.
		public static IntPtr dlopen(string path, int mode)
		{
			return DlOpen(path, (mode & 3) == 0 ? mode | 1 : mode);
		}

		// The object handle stored at the symbol (its text is not readable here, so it carries the symbol name), or null.
		public static NSString GetStringConstant(IntPtr handle, string symbol)
		{
			var value = GetIntPtr(handle, symbol);
			return value == IntPtr.Zero ? null : new NSString(symbol) { Handle = value };
		}

		// The pointer value stored at the symbol, or IntPtr.Zero.
		public static IntPtr GetIntPtr(IntPtr handle, string symbol)
		{
			if (handle == IntPtr.Zero)
				return IntPtr.Zero;
			var address = dlsym(handle, symbol);
			return address == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(address);
		}
	}
}
