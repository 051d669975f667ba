/*
 * Adds or removes the running app bundle in the current user's login-items list through Launch
 * Services shared file lists. The static constructor dlopens the ApplicationServices framework
 * once and reads the two native constants that every list call needs. SetLoginItemEnabled
 * dispatches to EnableLogInItem or DisableLogInItem. Each of these creates a list reference, makes
 * native calls on it and releases every Core Foundation reference it obtained in a finally block
 * through ReleaseCF. Native failures surface as CallNativeMethodException, carrying an OSStatus
 * when the call returned one.
 */
using System;
using System.Collections.Generic;
using DalroTo.Common;
using MonoMac.ObjCRuntime;
using MonoMac.Foundation;
using System.Runtime.InteropServices;

namespace JalvaNia
{
    public enum MessageType
    {
        Error,
        Info,
    }

    public static class LSSharedFileList
    {
        /// <summary>
        /// Native status codes returned by the imported functions. A returned value that is not
        /// listed still converts to this enum, and when logged or formatted it shows as its plain
        /// number.
        /// </summary>
        public enum OSStatus
        {
            noErr = 0,
            paramErr = -50,
            kPMGeneralError = -30870,                                   /* General error.   */
            kPMOutOfScope = -30871,                                     /*  Called PM API not available in this session (e.g. non-GUI session).  */
            kPMNoDefaultPrinter = -30872,                               /*  There's no default printer.  */
            kPMNotImplemented = -30873,                                 /*  Function not implemented.    */
            kPMNoSuchEntry = -30874,                                    /*  Dictionary or array entry not found (CFDictionaryGetValue, CFArrayGetValueAtIndex).  */
            kPMInvalidPrintSettings = -30875,                           /*  Invalid PMPrintSettings object.  */
            kPMInvalidPageFormat = -30876,                              /*  Invalid PMPageFormat object.  */
            kPMValueOutOfRange = -30877,                                /*  Index out of range (CFArrayGetValueAtIndex).  */
            kPMLockIgnored = -30878,                                    /* PMBegin* is called between PMBegin* and PMEnd*.  */
            kPMInvalidPrintSession = -30879,                            /*  Invalid PMPrintSession object.  */
            kPMInvalidPrinter = -30880,                                 /*  Invalid PMPrinter object.   */
            kPMObjectInUse = -30881,                                    /*  Object is in use.    */
            kPMInvalidIndex = -30882,                                   /*  Index is less than 0. */
            kPMStringConversionFailure = -30883,                        /*  String conversion fails.  */
            kPMXMLParseError = -30884,                                  /*  XML printing description file contains some error. */
            kPMInvalidJobTemplate = -30885,                             /*  Invalid PMJobTemplate object.    */
            kPMInvalidPrinterInfo = -30886,                             /*  Invalid PMPrinterInfo object.    */
            kPMInvalidConnection = -30887,                              /*  Invalid PMConnection object.    */
            kPMInvalidKey = -30888,                                     /*  Invalid Key.   */
            kPMInvalidValue = -30889,                                   /*  Invalid Value.  */
            kPMInvalidAllocator = -30890,                               /*  Invalid CFAllocator.    */
            kPMInvalidTicket = -30891,                                  /*  Invalid PDE Ticket. */
            kPMInvalidItem = -30892,                                    /*  Invalid CFType object. */
            kPMInvalidType = -30893,                                    /*  Invalid ticket type.   */
            kPMInvalidReply = -30894,                                   /*  Cannot generate Reply in SMSender */
            kPMInvalidFileType = -30895,                                /*  Invalid File Type   */
            kPMInvalidObject = -30896,                                  /*  Invalid Object  */
            kPMInvalidPaper = -30897,                                   /*  Invalid Paper   */
            kPMInvalidCalibrationTarget = -30898,                       /*  Invalid Calibration Target  */
            kPMInvalidPreset = -30899,                                  /*  Invalid Preset  */
        }

        /// <summary>
        /// Thrown by the enable and disable paths when a native call returns a zero pointer or a
        /// status other than noErr; it is not caught inside this class, so it reaches the caller of
        /// SetLoginItemEnabled.
        /// </summary>
        public class CallNativeMethodException : Exception
        {
            /// <summary>
            /// Used for calls that report failure only through a zero pointer, so OSStatus is left
            /// at noErr and cannot be read as the cause.
            /// </summary>
            public CallNativeMethodException(string methodName)
                : base(String.Format("Failed to call native method '{0}'.", methodName))
            {
                this.MethodName = methodName;
                this.OSStatus = OSStatus.noErr;
            }

            /// <summary>
            /// Used for calls that return a status; the status is kept on the exception and also
            /// appears in the message text.
            /// </summary>
            public CallNativeMethodException(string methodName, OSStatus osStatus)
                : base(String.Format("Failed to call native method '{0}': {1}", methodName, osStatus))
            {
                this.MethodName = methodName;
                this.OSStatus = osStatus;
            }

            public string MethodName { get; private set; }

            public OSStatus OSStatus { get; private set; }
        }

        /// <summary>
        /// Both the Launch Services and the Core Foundation functions below are imported from this
        /// one framework path, and the static constructor also dlopens it to read the exported
        /// constants.
        /// </summary>
        public const string DllName = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
        private const string ExportFunctionName_LSSharedFileListCreate = "LSSharedFileListCreate";
        private const string ExportFunctionName_LSSharedFileListCopySnapshot = "LSSharedFileListCopySnapshot";
        private const string ExportFunctionName_LSSharedFileListItemResolve = "LSSharedFileListItemResolve";
        private const string ExportFunctionName_LSSharedFileListInsertItemURL = "LSSharedFileListInsertItemURL";
        private const string ExportFunctionName_LSSharedFileListItemRemove = "LSSharedFileListItemRemove";
        private const string ExportFunctionName_CFRelease = "CFRelease";
        private const string ExportFunctionName_CFStringCreateWithCharacters = "CFStringCreateWithCharacters";
        private const string ExportFunctionName_CFArrayGetCount = "CFArrayGetCount";
        private const string ExportFunctionName_CFArrayGetValueAtIndex = "CFArrayGetValueAtIndex";

        private static BaseLogger logger = new DalroTo.Common.BaseLogger("JalvaNia", "LSSharedFileList");

        /// <summary>
        /// CFString handle that names the session login-items list; it is passed as the list type
        /// to LSSharedFileListCreate. It stays zero if the symbol lookup returned nothing.
        /// </summary>
        public static IntPtr kLSSharedFileListSessionLoginItems { get; private set; }

        /// <summary>
        /// Value read from the exported symbol and passed as the insert-after position, so new
        /// items are placed at the end of the list.
        /// </summary>
        public static IntPtr kLSSharedFileListItemLast { get; private set; }



        /// <summary>
        /// Handle from dlopen; the symbol lookups in GetStringConstant and GetIntConstant use it,
        /// and it is set once in the static constructor.
        /// </summary>
        private static IntPtr dllHandle = IntPtr.Zero;

        /// <summary>
        /// Returns a list reference owned by the caller, which must release it with CFRelease. The
        /// callers here treat a zero result as failure.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_LSSharedFileListCreate)]
        public extern static IntPtr
        LSSharedFileListCreate(IntPtr inAllocator, IntPtr inListType, IntPtr listOptions);

        /// <summary>
        /// Returns an array of the list's items together with a seed that identifies that snapshot;
        /// the caller owns the array.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_LSSharedFileListCopySnapshot)]
        public extern static IntPtr
        LSSharedFileListCopySnapshot(IntPtr inList, out UInt32 outSnapshotSeed);

        /// <summary>
        /// Resolves an item to its URL and file reference through the two out parameters; inFlags
        /// tunes the resolution.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_LSSharedFileListItemResolve)]
        public extern static OSStatus
        LSSharedFileListItemResolve(IntPtr inItem, UInt32 inFlags,
                                    out IntPtr outURL, out IntPtr outRef);

        /// <summary>
        /// Inserts a URL into the list after the given item and returns a reference to the
        /// resulting item, which the caller releases. Display name, icon and the property arguments
        /// may be zero.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_LSSharedFileListInsertItemURL)]
        public extern static IntPtr
        LSSharedFileListInsertItemURL(IntPtr inList, IntPtr insertAfterThisItem,
                                      IntPtr inDisplayName, IntPtr inIconRef,
                                      IntPtr inURL, IntPtr inPropertiesToSet,
                                      IntPtr inPropertiesToClear);

        [DllImport(DllName, EntryPoint = ExportFunctionName_LSSharedFileListItemRemove)]
        public extern static OSStatus
        LSSharedFileListItemRemove(IntPtr inList, IntPtr inItem);

        /// <summary>
        /// Crashes when given a zero pointer, so calls go through ReleaseCF, which filters zero
        /// out.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_CFRelease, CharSet = CharSet.Unicode)]
        public extern static void
        CFRelease(IntPtr cf);

        /// <summary>
        /// count is in UTF-16 code units, which is why the string is marshalled as Unicode. long is
        /// used so the value is 64 bits wide.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_CFStringCreateWithCharacters, CharSet = CharSet.Unicode)]
        public extern static IntPtr
        CFStringCreateWithCharacters(IntPtr allocator, string str, long count);

        /// <summary>
        /// The return type is long so that it matches the 64-bit CFIndex.
        /// </summary>
        [DllImport(DllName, EntryPoint = ExportFunctionName_CFArrayGetCount, CharSet = CharSet.Unicode)]
        public extern static long
        CFArrayGetCount(IntPtr theArray);

        [DllImport(DllName, EntryPoint = ExportFunctionName_CFArrayGetValueAtIndex, CharSet = CharSet.Unicode)]
        public extern static IntPtr
        CFArrayGetValueAtIndex(IntPtr theArray, long idx);

        /// <summary>
        /// Runs before the first member access. Both constants must be resolved here, because every
        /// list call passes kLSSharedFileListSessionLoginItems and the insert calls also pass
        /// kLSSharedFileListItemLast.
        /// </summary>
        static LSSharedFileList()
        {
            logger.Trace("LSSharedFileList...");

            dllHandle = Dlfcn.dlopen(DllName, 0);
            logger.Info("Dll handle: {0}", dllHandle);
            // The login-items list type is exported as a string constant, so it is read as an
            // NSString and only its handle is kept.
            kLSSharedFileListSessionLoginItems = GetStringConstant("kLSSharedFileListSessionLoginItems");

            // This symbol holds a pointer-sized value rather than a string, so it is read with
            // GetIntPtr instead of GetStringConstant.
            kLSSharedFileListItemLast = GetIntConstant("kLSSharedFileListItemLast");
        }

        /// <summary>
        /// Looks up an exported NSString constant and returns its handle. It returns zero for a
        /// null or empty name, or when the lookup gives back no object.
        /// </summary>
        private static IntPtr GetStringConstant(string constantName)
        {
            logger.Trace("GetStringConstant...");

            if (String.IsNullOrEmpty(constantName))
            {
                logger.Info("Constant name is null or empty. Use zero pointer.");
                return IntPtr.Zero;
            }
            logger.Info("Constant name: '{0}'", constantName);
            // The NSString handle can be passed where a CFStringRef is expected, because the two
            // types are toll-free bridged.
            NSString nsstring = Dlfcn.GetStringConstant(dllHandle, constantName);
            if (nsstring == null)
            {
                logger.Info("NSString is null. Use zero pointer.");
                return IntPtr.Zero;
            }
            logger.Info("Pointer: {0}", nsstring.Handle);
            return nsstring.Handle;
        }

        /// <summary>
        /// Reads the pointer-sized value stored at an exported symbol. Unlike GetStringConstant, it
        /// has no null check on the result, so a failed lookup is passed back as whatever GetIntPtr
        /// returned.
        /// </summary>
        private static IntPtr GetIntConstant(string constantName)
        {
            logger.Trace("GetIntConstant...");

            if (String.IsNullOrEmpty(constantName))
            {
                logger.Info("Constant name is null or empty. Use zero pointer.");
                return IntPtr.Zero;
            }
            logger.Info("Constant name: '{0}'", constantName);
            IntPtr value = Dlfcn.GetIntPtr(dllHandle, constantName);
            logger.Info("Pointer: {0}", value);
            return value;
        }

        /// <summary>
        /// Builds a CFString owned by the caller, who must release it with ReleaseCF. A null or
        /// empty input yields zero, not an empty CFString. The extern overload with the same name
        /// is chosen because three arguments are passed.
        /// </summary>
        public static IntPtr CFStringCreateWithCharacters(string str)
        {
            logger.Trace("CFStringCreateWithCharacters...");

            if (String.IsNullOrEmpty(str))
            {
                logger.Info("String is null or empty. Use zero pointer.");
                return IntPtr.Zero;
            }
            logger.Info("String: '{0}'", str);
            logger.Info("Call CFStringCreateWithCharacters.");
            // Length counts UTF-16 code units, which is what the native count expects; for
            // example, "abc" gives 3, and a single character outside the BMP gives 2.
            IntPtr value = LSSharedFileList.CFStringCreateWithCharacters(IntPtr.Zero, str, str.Length);
            logger.Info("String pointer: {0}", value);
            return value;
        }

        /// <summary>
        /// Releases a Core Foundation reference and never throws, so it can sit in finally blocks
        /// without hiding the exception that is already propagating. Zero is skipped, which lets
        /// callers release references that were never obtained.
        /// </summary>
        public static void ReleaseCF(IntPtr pIntPtr)
        {
            logger.Trace("ReleaseCF...");

            try
            {
                if (pIntPtr == IntPtr.Zero)
                {
                    logger.Info("No need to free zero pointer.");
                    return;
                }
                logger.Info("Call CFRelease.");
                LSSharedFileList.CFRelease(pIntPtr);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that the second release in a finally block
                // still runs.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Dispatches to the add or remove path; exceptions from either path pass through
        /// unchanged.
        /// </summary>
        public static void SetLoginItemEnabled(bool enabled)
        {
            logger.Trace("SetLoginItemEnabled...");
            logger.Info("Enabled: {0}", enabled);
            if (enabled)
            {
                LSSharedFileList.EnableLogInItem();
            }
            else
            {
                LSSharedFileList.DisableLogInItem();
            }
        }

        /// <summary>
        /// Appends the bundle URL to the login-items list. The list reference is needed first,
        /// because the insert is made into that list.
        /// </summary>
        public static void EnableLogInItem()
        {
            logger.Trace("EnableLogInItem...");
            logger.Info("App URL: '{0}'", NSBundle.MainBundle.BundleUrl);
            
            IntPtr loginItemsRef = IntPtr.Zero;
            IntPtr itemRef = IntPtr.Zero;

            try
            {
                logger.Info("Call LSSharedFileListCreate.");
                // The zero allocator selects the default Core Foundation allocator, and the zero
                // options argument passes no list options.
                loginItemsRef = LSSharedFileList.LSSharedFileListCreate(IntPtr.Zero, kLSSharedFileListSessionLoginItems, IntPtr.Zero);
                logger.Info("File list pointer: {0}", loginItemsRef);
                if (loginItemsRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListCreate");
                }

                logger.Info("Call LSSharedFileListInsertItemURL.");
                // No display name, icon or properties are given; the bundle URL handle is passed
                // directly as the CFURL.
                itemRef = LSSharedFileList.LSSharedFileListInsertItemURL(loginItemsRef, kLSSharedFileListItemLast, IntPtr.Zero, IntPtr.Zero, NSBundle.MainBundle.BundleUrl.Handle, IntPtr.Zero, IntPtr.Zero);
                logger.Info("Item pointer: {0}", itemRef);
                if (itemRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListInsertItemURL");
                }

                logger.Info("Enabled login item for app.");
            }
            finally
            {
                // Releases happen in reverse order of creation. If the insert failed, itemRef is
                // still zero and only the list reference is released.
                LSSharedFileList.ReleaseCF(itemRef);

                LSSharedFileList.ReleaseCF(loginItemsRef);
            }
        }

        /// <summary>
        /// Obtains an item reference for the bundle URL by inserting it into the list, then removes
        /// that item. Both references are released in finally, just as in EnableLogInItem.
        /// </summary>
        public static void DisableLogInItem()
        {
            logger.Trace("DisableLogInItem...");
            logger.Info("App URL: '{0}'", NSBundle.MainBundle.BundleUrl);

            IntPtr loginItemsRef = IntPtr.Zero;
            IntPtr itemRef = IntPtr.Zero;

            try
            {
                logger.Info("Call LSSharedFileListCreate.");
                loginItemsRef = LSSharedFileList.LSSharedFileListCreate(IntPtr.Zero, kLSSharedFileListSessionLoginItems, IntPtr.Zero);
                logger.Info("File list pointer: {0}", loginItemsRef);
                if (loginItemsRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListCreate");
                }

                logger.Info("Call LSSharedFileListInsertItemURL.");
                // The insert call is the step that yields an item reference for the bundle URL,
                // and LSSharedFileListItemRemove needs that reference.
                itemRef = LSSharedFileList.LSSharedFileListInsertItemURL(loginItemsRef, kLSSharedFileListItemLast, IntPtr.Zero, IntPtr.Zero, NSBundle.MainBundle.BundleUrl.Handle, IntPtr.Zero, IntPtr.Zero);
                logger.Info("Item pointer: {0}", itemRef);
                if (itemRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListInsertItemURL");
                }

                logger.Info("Call LSSharedFileListItemRemove for item.");
                // A nonzero status aborts with the status attached; the finally block still
                // releases both references.
                OSStatus osStatus = LSSharedFileList.LSSharedFileListItemRemove(loginItemsRef, itemRef);
                logger.Info("OSStatus: {0}", osStatus);
                if (osStatus != OSStatus.noErr)
                {
                    throw new CallNativeMethodException("LSSharedFileListItemRemove", osStatus);
                }

                logger.Info("Disabled login item for app.");
            }
            finally
            {
                LSSharedFileList.ReleaseCF(itemRef);

                LSSharedFileList.ReleaseCF(loginItemsRef);
            }
        }

        /// <summary>
        /// Finds and removes entries by walking a snapshot of the login items. Each item is
        /// resolved to a URL, compared with the bundle URL, and removed when the two match.
        /// </summary>
        private static void DisableLogInItemNotWorking()
        {
            logger.Trace("DisableLogInItemNotWorking...");
            logger.Info("App URL: '{0}'", NSBundle.MainBundle.BundleUrl);

            IntPtr loginItemsRef = IntPtr.Zero;
            IntPtr itemArrayRef = IntPtr.Zero;

            try
            {
                logger.Info("Call LSSharedFileListCreate.");
                loginItemsRef = LSSharedFileList.LSSharedFileListCreate(IntPtr.Zero,
                                                                        kLSSharedFileListSessionLoginItems,
                                                                        IntPtr.Zero);
                logger.Info("File list pointer: {0}", loginItemsRef);
                if (loginItemsRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListCreate");
                }

                UInt32 currentSnapshotSeed = 0;
                logger.Info("Call LSSharedFileListCopySnapshot.");
                // The seed is stored but not used afterwards; only the array is needed.
                itemArrayRef = LSSharedFileList.LSSharedFileListCopySnapshot(loginItemsRef, out currentSnapshotSeed);
                logger.Info("Item array pointer: {0}", itemArrayRef);
                if (itemArrayRef == IntPtr.Zero)
                {
                    throw new CallNativeMethodException("LSSharedFileListCopySnapshot");
                }

                // Wraps the snapshot array so its count and elements can be read through NSArray.
                using (NSArray itemArray = new NSArray(itemArrayRef))
                {
                    UInt32 itemCount = itemArray.Count;
                    logger.Info("Items array count: {0}", itemCount);
                    // On an empty array the method returns early; the outer finally still releases
                    // the array and the list.
                    if (itemCount <= 0)
                    {
                        logger.Info("Items array is empty.");
                        return;
                    }
                    else
                    {
                        // The loop reads the snapshot, not the live list, so removals made inside
                        // it do not shift the indices being read. Each matching entry is removed.
                        for (UInt32 i = 0; i < itemCount; i++)
                        {
                            logger.Info("Get next item for index {0}.", i);
                            IntPtr currentItemRef = itemArray.ValueAt(i);
                            logger.Info("Item {0} pointer: {1}", i, currentItemRef);
                            if (currentItemRef == IntPtr.Zero)
                            {
                                logger.Info("Pointer of item {0} is zero.", i);
                            }
                            else
                            {
                                IntPtr itemURLRef = IntPtr.Zero;
                                IntPtr itemRef = IntPtr.Zero;
                                try
                                {
                                    logger.Info("Call LSSharedFileListItemResolve for item {0}.", i);
                                    // Flags 0 requests the default resolution. A failing status
                                    // throws out of the loop, so later items are not examined.
                                    OSStatus osStatus = LSSharedFileList.LSSharedFileListItemResolve(currentItemRef, 0, out itemURLRef, out itemRef);
                                    logger.Info("OSStatus: {0}", osStatus);
                                    if (osStatus != OSStatus.noErr)
                                    {
                                        throw new CallNativeMethodException("LSSharedFileListItemResolve", osStatus);
                                    }

                                    logger.Info("Item {0} URL pointer: {1}", i, itemURLRef);
                                    if (itemURLRef == IntPtr.Zero)
                                    {
                                        logger.Info("URL pointer of item {0} is zero.", i);
                                        // The continue statement still runs the inner finally
                                        // block, where ReleaseCF skips the zero URL.
                                        continue;
                                    }
                                    using (NSUrl currentItemURL = new NSUrl(itemURLRef))
                                    {
                                        logger.Info("Compare URL '{0}' with '{1}'.", currentItemURL.AbsoluteString, NSBundle.MainBundle.BundleUrl.AbsoluteString);
                                        if (String.Equals(currentItemURL.AbsoluteString, NSBundle.MainBundle.BundleUrl.AbsoluteString, StringComparison.OrdinalIgnoreCase))
                                        {
                                            logger.Info("Call LSSharedFileListItemRemove for item {0}.", i);
                                            osStatus = LSSharedFileList.LSSharedFileListItemRemove(loginItemsRef, currentItemRef);
                                            logger.Info("OSStatus: {0}", osStatus);
                                            if (osStatus != OSStatus.noErr)
                                            {
                                                throw new CallNativeMethodException("LSSharedFileListItemRemove", osStatus);
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Releases the URL produced by the resolve call on every exit
                                    // from the inner try, including after a throw or a continue.
                                    LSSharedFileList.ReleaseCF(itemURLRef);
                                }
                            }
                        }
                    }
                }

                logger.Info("Disabled login item for app.");
            }
            finally
            {
                // The array is released before the list it came from; a reference that is still
                // zero is skipped.
                LSSharedFileList.ReleaseCF(itemArrayRef);

                LSSharedFileList.ReleaseCF(loginItemsRef);
            }
        }
    }
}
