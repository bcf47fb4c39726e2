/*
 * Wraps a read-only native IGC object that explains why a connection ended. It reports whether the
 * cause was Iguana, the plugin or an error, and it gives a description text. The reference
 * handling, status checking and static setup are the same as in the other wrappers: an AddRef when
 * built, a Release in the finalizer, and a version check plus the UTF-8 encoding call before first
 * use.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.Iguana.Plugin
{
    public class DisconnectReason
    {
        /// <summary>
        /// Native handle holding one reference taken in a constructor and given back by CleanUp,
        /// which then resets it to IntPtr.Zero.
        /// </summary>
        IntPtr DisconnectReasonHandle;

        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonCreate(out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonAddRef(IntPtr DisconnectReasonHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonRelease(IntPtr DisconnectReasonHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonGetDueToIguana(IntPtr DisconnectReasonHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonGetDueToPlugin(IntPtr DisconnectReasonHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonGetDueToError(IntPtr DisconnectReasonHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdisconnectReasonGetDescription(IntPtr DisconnectReasonHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);

        /// <summary>
        /// Creates a new native object and takes a reference on it; the properties are read-only
        /// here, so such an instance only shows whatever defaults the native side sets.
        /// </summary>
        public DisconnectReason()
        {
            IntPtr Handle;
            CheckResult(IGCdisconnectReasonCreate(out Handle));
            DisconnectReasonHandle = Handle;
            CheckResult(IGCdisconnectReasonAddRef(DisconnectReasonHandle));
        }

        /// <summary>
        /// Wraps a handle that already exists and adds its own reference, so the object stays valid
        /// after the code that supplied the handle lets go of it.
        /// </summary>
        public DisconnectReason(IntPtr Handle)
        {
            DisconnectReasonHandle = Handle;
            CheckResult(IGCdisconnectReasonAddRef(DisconnectReasonHandle));
        }

        /// <summary>
        /// Releases once at most: the zero check plus the reset after Release stop a second release
        /// of the same reference.
        /// </summary>
        void CleanUp()
        {
            if (DisconnectReasonHandle != IntPtr.Zero)
            {
                CheckResult(IGCdisconnectReasonRelease(DisconnectReasonHandle));
                DisconnectReasonHandle = IntPtr.Zero;
            }
        }

        ~DisconnectReason()
        {
            CleanUp();
        }

        public IntPtr handle()
        {
            return DisconnectReasonHandle;
        }

        /// <summary>
        /// A zero status is success; any other value goes to PluginException.ThrowPluginException.
        /// </summary>
        static void CheckResult(IntPtr Result)
        {
            if (Result != IntPtr.Zero)
                PluginException.ThrowPluginException(Result);
        }

        /// <summary>
        /// The three DueTo flags are read separately from native code, and nothing here makes them
        /// exclude each other.
        /// </summary>
        public System.Boolean DueToIguana
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdisconnectReasonGetDueToIguana(DisconnectReasonHandle, out ReturnValue));
                // Keeps the wrapper alive until the native read has finished, so the finalizer
                // cannot release the handle during the call.
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.Boolean DueToPlugin
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdisconnectReasonGetDueToPlugin(DisconnectReasonHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.Boolean DueToError
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdisconnectReasonGetDueToError(DisconnectReasonHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        /// <summary>
        /// Converts the native multibyte pointer to a managed string while this wrapper still holds
        /// its reference.
        /// </summary>
        public System.String Description
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGCdisconnectReasonGetDescription(DisconnectReasonHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        static DisconnectReason()
        {
            int iMajor = Environment.Version.Major;
            int iMinor = Environment.Version.Minor;
            // Only runtimes up to 4.0 pass: Environment.Version 4.0.30319 gives major 4 and minor
            // 0, while 4.5 or 6.0 throws.
            if (iMajor > 4 || (iMajor == 4 && iMinor > 0))
            {
                throw new PluginException("The .NET runtime version " + Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");
            }
            // Sets the native multibyte encoding to UTF-8 before any instance is used, so the
            // Description text is decoded as UTF-8.
            MultiByteString MbCharacterEncoding = new MultiByteString("UTF-8");
            CheckResult(IGCcharacterEncodingSetCharacterEncoding(MbCharacterEncoding.mbPtr()));
            GC.KeepAlive(MbCharacterEncoding);
        }
    }
}
