/*
 * Wraps a read-only native IGC log entry and exposes its channel, type, content, two log IDs, a
 * time stamp, a millisecond value and four state flags. Each getter calls one native function with
 * the stored handle, turns a non-zero status into a PluginException, and converts the result into
 * a managed string, DateTime, Int32 or bool. One native reference is taken when an instance is
 * built and given back in the finalizer. Before first use, a static constructor rejects runtimes
 * newer than 4.0 and sets the native encoding to UTF-8, which is used to decode every text value.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.Iguana.Plugin
{
    public class LogMessage
    {
        /// <summary>
        /// Holds one native reference for this wrapper's lifetime; it is zero only after CleanUp
        /// has released that reference.
        /// </summary>
        IntPtr LogMessageHandle;

        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageCreate(out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageAddRef(IntPtr LogMessageHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageRelease(IntPtr LogMessageHandle);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetChannelName(IntPtr LogMessageHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetMessageType(IntPtr LogMessageHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetContent(IntPtr LogMessageHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetMessageLogId(IntPtr LogMessageHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetReferenceLogId(IntPtr LogMessageHandle, out IntPtr ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetTimeStamp(IntPtr LogMessageHandle, out Double ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetMilliseconds(IntPtr LogMessageHandle, out Int32 ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetDeleted(IntPtr LogMessageHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetMarkedError(IntPtr LogMessageHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetResubmitted(IntPtr LogMessageHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGClogMessageGetIsResubmission(IntPtr LogMessageHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);
        [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);

        /// <summary>
        /// Makes a new native log entry and adds a reference; every property is read-only, so its
        /// contents come only from the native side.
        /// </summary>
        public LogMessage()
        {
            IntPtr Handle;
            CheckResult(IGClogMessageCreate(out Handle));
            LogMessageHandle = Handle;
            CheckResult(IGClogMessageAddRef(LogMessageHandle));
        }

        /// <summary>
        /// Wraps a log entry handle supplied from elsewhere and takes a separate reference, so the
        /// wrapper and the supplier each release their own.
        /// </summary>
        public LogMessage(IntPtr Handle)
        {
            LogMessageHandle = Handle;
            CheckResult(IGClogMessageAddRef(LogMessageHandle));
        }

        /// <summary>
        /// Called from the finalizer; resetting the handle after Release keeps a repeated call from
        /// giving back the same reference twice.
        /// </summary>
        void CleanUp()
        {
            if (LogMessageHandle != IntPtr.Zero)
            {
                CheckResult(IGClogMessageRelease(LogMessageHandle));
                LogMessageHandle = IntPtr.Zero;
            }
        }

        ~LogMessage()
        {
            CleanUp();
        }

        /// <summary>
        /// Hands out the raw handle without AddRef, so it is valid only while this wrapper is kept
        /// reachable.
        /// </summary>
        public IntPtr handle()
        {
            return LogMessageHandle;
        }

        /// <summary>
        /// Any non-zero status is passed to PluginException.ThrowPluginException, so property
        /// getters never return a value from a failed native call.
        /// </summary>
        static void CheckResult(IntPtr Result)
        {
            if (Result != IntPtr.Zero)
                PluginException.ThrowPluginException(Result);
        }

        /// <summary>
        /// Each text getter reads a native multibyte pointer and converts it with
        /// MultiByteString.getUniString before GC.KeepAlive, so the conversion runs while the
        /// reference is still held.
        /// </summary>
        public System.String ChannelName
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGClogMessageGetChannelName(LogMessageHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.String MessageType
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGClogMessageGetMessageType(LogMessageHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.String Content
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGClogMessageGetContent(LogMessageHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        /// <summary>
        /// The log IDs are returned as text, just as native code gives them, with no parsing on the
        /// managed side.
        /// </summary>
        public System.String MessageLogId
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGClogMessageGetMessageLogId(LogMessageHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.String ReferenceLogId
        {
            get
            {
                IntPtr MbReturnValue;
                CheckResult(IGClogMessageGetReferenceLogId(LogMessageHandle, out MbReturnValue));
                String ReturnValue = MultiByteString.getUniString(MbReturnValue);
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        /// <summary>
        /// Native code returns an OLE Automation date, a double counting days from 30 December 1899
        /// with the time of day in the fraction; for example, 1.5 becomes 31 December 1899 at
        /// 12:00.
        /// </summary>
        public System.DateTime TimeStamp
        {
            get
            {
                Double ReturnValue;
                CheckResult(IGClogMessageGetTimeStamp(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                // DateTime.FromOADate throws ArgumentException when the double lies outside the
                // range it supports.
                return DateTime.FromOADate(ReturnValue);
            }
        }

        /// <summary>
        /// Read as its own Int32 from native code; nothing here adds it to TimeStamp or checks its
        /// range.
        /// </summary>
        public System.Int32 Milliseconds
        {
            get
            {
                Int32 ReturnValue;
                CheckResult(IGClogMessageGetMilliseconds(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        /// <summary>
        /// The four state flags are separate native reads, each marshalled as a one-byte boolean,
        /// and no relation between them is enforced here.
        /// </summary>
        public System.Boolean Deleted
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGClogMessageGetDeleted(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.Boolean MarkedError
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGClogMessageGetMarkedError(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.Boolean Resubmitted
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGClogMessageGetResubmitted(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        public System.Boolean IsResubmission
        {
            get
            {
                Boolean ReturnValue;
                CheckResult(IGClogMessageGetIsResubmission(LogMessageHandle, out ReturnValue));
                GC.KeepAlive(this);
                return ReturnValue;
            }
        }

        /// <summary>
        /// Runs once per process before this type is first used, and an exception here leaves
        /// LogMessage unusable.
        /// </summary>
        static LogMessage()
        {
            int iMajor = Environment.Version.Major;
            int iMinor = Environment.Version.Minor;
            // For example, version 4.0.30319 passes because major is 4 and minor is 0, while any
            // major above 4 or any 4.x with x above 0 throws.
            if (iMajor > 4 || (iMajor == 4 && iMinor > 0))
            {
                throw new PluginException("The .NET runtime version " + Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");
            }
            // Setting UTF-8 here, before any getter runs, decides how the native strings returned
            // by the text properties are encoded.
            MultiByteString MbCharacterEncoding = new MultiByteString("UTF-8");
            CheckResult(IGCcharacterEncodingSetCharacterEncoding(MbCharacterEncoding.mbPtr()));
            GC.KeepAlive(MbCharacterEncoding);
        }
    }
}
