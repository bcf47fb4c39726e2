/*
 * Wraps one reference-counted native outputs object from the IGC library, which a destination
 * handler fills in to report how a received message was dealt with. The object holds a set of
 * flags, a resend delay and a stop reason, and it also takes log text at four levels. Each member
 * forwards to one native entry point with the stored handle and turns a non-zero returned status
 * into a PluginException. A reference is taken when an instance is built and given back when the
 * finalizer runs. Before the first instance is used, the static constructor checks the runtime
 * version and sets the native character encoding to UTF-8.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.Iguana.Plugin
{
    public class DestinationMessageReceivedEventOutputs
    {
        /// <summary>
        /// Native handle on which this instance holds one reference from construction until CleanUp
        /// sets it back to IntPtr.Zero.
        /// </summary>
        IntPtr DestinationMessageReceivedEventOutputsHandle;

        /// <summary>
        /// Every imported IGC function returns an IntPtr status, where IntPtr.Zero means success
        /// and any other value goes to CheckResult; real results come back through out parameters.
        /// </summary>
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsCreate(out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsAddRef(IntPtr DestinationMessageReceivedEventOutputsHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsRelease(IntPtr DestinationMessageReceivedEventOutputsHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetMessageProcessedFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetMessageProcessedFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, Boolean Value);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetResendMessageFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetResendMessageFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, Boolean Value);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetResendMessageDelay(IntPtr DestinationMessageReceivedEventOutputsHandle, out Int32 ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetResendMessageDelay(IntPtr DestinationMessageReceivedEventOutputsHandle, Int32 Value);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetStopChannelFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetStopChannelFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, Boolean Value);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetStopChannelErrorFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetStopChannelErrorFlag(IntPtr DestinationMessageReceivedEventOutputsHandle, Boolean Value);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsGetStopChannelReason(IntPtr DestinationMessageReceivedEventOutputsHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsSetStopChannelReason(IntPtr DestinationMessageReceivedEventOutputsHandle, IntPtr MbValue);
        /// <summary>
        /// The four log entry points take a pointer to multibyte text built by MultiByteString, not
        /// a managed string, so each caller must keep that MultiByteString alive across the call.
        /// </summary>
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsAddErrorLogMessage(IntPtr DestinationMessageReceivedEventOutputsHandle, IntPtr MbErrorLogMessage);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsAddWarningLogMessage(IntPtr DestinationMessageReceivedEventOutputsHandle, IntPtr MbWarningLogMessage);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsAddInfoLogMessage(IntPtr DestinationMessageReceivedEventOutputsHandle, IntPtr MbInfoLogMessage);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCdestinationMessageReceivedEventOutputsAddDebugLogMessage(IntPtr DestinationMessageReceivedEventOutputsHandle, IntPtr MbDebugLogMessage);

        /// <summary>
        /// Sets the native encoding used for multibyte strings; the static constructor calls it
        /// with "UTF-8" before any instance member can run.
        /// </summary>
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);

        /// <summary>
        /// Creates a fresh native object and then takes one reference on it, which CleanUp gives
        /// back; if either call fails, CheckResult raises the error and the constructor does not
        /// finish.
        /// </summary>
        public DestinationMessageReceivedEventOutputs()
        {
            IntPtr Handle;
            CheckResult(IGCdestinationMessageReceivedEventOutputsCreate(out Handle));
            // The handle is stored before AddRef so that the reference taken next belongs to the
            // field that CleanUp releases.
            DestinationMessageReceivedEventOutputsHandle = Handle;
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddRef(DestinationMessageReceivedEventOutputsHandle));
        }

        /// <summary>
        /// Wraps a handle that already exists, for example one passed in by native code, and takes
        /// its own reference so the wrapper stays valid on its own; nothing checks that the handle
        /// is not zero.
        /// </summary>
        public DestinationMessageReceivedEventOutputs(IntPtr Handle)
        {
            DestinationMessageReceivedEventOutputsHandle = Handle;
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddRef(DestinationMessageReceivedEventOutputsHandle));
        }

        /// <summary>
        /// Gives back this wrapper's one reference at most once, because the handle is reset to
        /// IntPtr.Zero after release and a zero handle is skipped.
        /// </summary>
        void CleanUp()
        {
            if (DestinationMessageReceivedEventOutputsHandle != IntPtr.Zero)
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsRelease(DestinationMessageReceivedEventOutputsHandle));
                // Clearing the field means a second CleanUp call does nothing and cannot release
                // the same reference twice.
                DestinationMessageReceivedEventOutputsHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The reference is released only when the garbage collector finalizes this object, because
        /// the class has no Dispose method and no other path calls CleanUp.
        /// </summary>
        ~DestinationMessageReceivedEventOutputs()
        {
            CleanUp();
        }

        /// <summary>
        /// Returns the raw handle without taking a reference, so the caller must keep this wrapper
        /// reachable while using the handle; after finalization the field is IntPtr.Zero.
        /// </summary>
        public IntPtr handle()
        {
            return DestinationMessageReceivedEventOutputsHandle;
        }

        /// <summary>
        /// Turns a native status into an exception: zero passes through, and any other value is
        /// handed to PluginException.ThrowPluginException.
        /// </summary>
        static void CheckResult(IntPtr Result)
        {
            if (Result != IntPtr.Zero)
                PluginException.ThrowPluginException(Result);
        }

        /// <summary>
        /// Converts the text to a multibyte string in the encoding set by the static constructor,
        /// then passes only its pointer to the native log call.
        /// </summary>
        public void AddErrorLogMessage(System.String ErrorLogMessage)
        {
            MultiByteString MbErrorLogMessage = new MultiByteString(ErrorLogMessage);
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddErrorLogMessage(DestinationMessageReceivedEventOutputsHandle, MbErrorLogMessage.mbPtr()));
            // Only the raw pointer crossed into native code, so this keeps the MultiByteString
            // reachable until after the call has returned.
            GC.KeepAlive(MbErrorLogMessage);
            // Keeps this wrapper reachable until the native call has returned, so the finalizer
            // cannot release the handle while the call is still using it.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same steps as AddErrorLogMessage, sent to the warning-level native entry point.
        /// </summary>
        public void AddWarningLogMessage(System.String WarningLogMessage)
        {
            MultiByteString MbWarningLogMessage = new MultiByteString(WarningLogMessage);
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddWarningLogMessage(DestinationMessageReceivedEventOutputsHandle, MbWarningLogMessage.mbPtr()));
            GC.KeepAlive(MbWarningLogMessage);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same steps as AddErrorLogMessage, sent to the info-level native entry point.
        /// </summary>
        public void AddInfoLogMessage(System.String InfoLogMessage)
        {
            MultiByteString MbInfoLogMessage = new MultiByteString(InfoLogMessage);
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddInfoLogMessage(DestinationMessageReceivedEventOutputsHandle, MbInfoLogMessage.mbPtr()));
            GC.KeepAlive(MbInfoLogMessage);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same steps as AddErrorLogMessage, sent to the debug-level native entry point.
        /// </summary>
        public void AddDebugLogMessage(System.String DebugLogMessage)
        {
            MultiByteString MbDebugLogMessage = new MultiByteString(DebugLogMessage);
            CheckResult(IGCdestinationMessageReceivedEventOutputsAddDebugLogMessage(DestinationMessageReceivedEventOutputsHandle, MbDebugLogMessage.mbPtr()));
            GC.KeepAlive(MbDebugLogMessage);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads and writes go straight to the native object and nothing is cached here, so a read
        /// shows any value set earlier through this handle or any other handle to the same object.
        /// </summary>
        public System.Boolean MessageProcessedFlag
        {
            get
            {
                Boolean ReturnValue;
                // The native getter writes a one-byte boolean, as the I1 marshalling on its import
                // declares.
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetMessageProcessedFlag(DestinationMessageReceivedEventOutputsHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetMessageProcessedFlag(DestinationMessageReceivedEventOutputsHandle, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Forwarded like MessageProcessedFlag; no rule linking it to ResendMessageDelay is
        /// enforced on the managed side.
        /// </summary>
        public System.Boolean ResendMessageFlag
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetResendMessageFlag(DestinationMessageReceivedEventOutputsHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetResendMessageFlag(DestinationMessageReceivedEventOutputsHandle, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The delay is passed as a plain Int32 with no range check here, so zero or negative
        /// values reach native code unchanged.
        /// </summary>
        public System.Int32 ResendMessageDelay
        {
            get
            {
                Int32 ReturnValue;
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetResendMessageDelay(DestinationMessageReceivedEventOutputsHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetResendMessageDelay(DestinationMessageReceivedEventOutputsHandle, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Forwarded like MessageProcessedFlag, with no check here against the other flags.
        /// </summary>
        public System.Boolean StopChannelFlag
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetStopChannelFlag(DestinationMessageReceivedEventOutputsHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetStopChannelFlag(DestinationMessageReceivedEventOutputsHandle, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Forwarded like MessageProcessedFlag; setting it does not change StopChannelFlag or
        /// StopChannelReason on the managed side.
        /// </summary>
        public System.Boolean StopChannelErrorFlag
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetStopChannelErrorFlag(DestinationMessageReceivedEventOutputsHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetStopChannelErrorFlag(DestinationMessageReceivedEventOutputsHandle, value));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Text crosses the boundary as multibyte strings: reads convert a native pointer into a
        /// managed string, and writes build a MultiByteString from the value.
        /// </summary>
        public System.String StopChannelReason
        {
            get
            {
                IntPtr MbValue;
                CheckResult(IGCdestinationMessageReceivedEventOutputsGetStopChannelReason(DestinationMessageReceivedEventOutputsHandle, out MbValue));
                // The conversion happens before GC.KeepAlive(this), so the native memory behind
                // MbValue is read while this wrapper, and its reference, are still alive.
                String ReturnValue = MultiByteString.getUniString(MbValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
            set
            {
                // The value goes to the MultiByteString constructor unchecked, so how a null
                // string is handled depends on that type.
                MultiByteString MbValue = new MultiByteString(value);
                CheckResult(IGCdestinationMessageReceivedEventOutputsSetStopChannelReason(DestinationMessageReceivedEventOutputsHandle, MbValue.mbPtr()));
                // Keeps the converted string reachable until the native setter has returned, since
                // only its pointer was passed.
                GC.KeepAlive(MbValue);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Runs once, before the first instance or static member of this class is used; if it
        /// throws, the type cannot be used for the rest of the process.
        /// </summary>
        static DestinationMessageReceivedEventOutputs()
        {
            int iMajor = Environment.Version.Major;
            int iMinor = Environment.Version.Minor;
            // Accepts a version up to 4.0 and rejects anything later: 4.0.30319 gives major 4 and
            // minor 0, so it passes, while 4.1 or 5.0 throws.
            if (iMajor > 4 || (iMajor == 4 && iMinor > 0))
            {
                throw new PluginException("The .NET runtime version " + Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");
            }
            // The encoding is set before any instance exists, so every string passed through the
            // wrappers is built and read as UTF-8.
            MultiByteString MbCharacterEncoding = new MultiByteString("UTF-8");
            CheckResult(IGCcharacterEncodingSetCharacterEncoding(MbCharacterEncoding.mbPtr()));
            GC.KeepAlive(MbCharacterEncoding);
        }
    }
}
