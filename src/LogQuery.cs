/*
 * Wraps a native log query object, reached through an opaque handle and the native library's
 * stdcall entry points, as a .NET Component whose properties read and write the query's settings
 * on the native side. Each accessor passes the handle to one native getter or setter, runs the
 * returned status through CheckResult, converts the value between managed and native form
 * (multibyte strings, one-byte booleans, OLE Automation date doubles), and then calls GC.KeepAlive
 * so the object outlives the call. Execute runs the configured query and wraps the returned handle
 * in a LogQueryResult. The static constructor checks the runtime version and sets UTF-8 as the
 * native character encoding before any instance exists. The handle's one reference is given back
 * by CleanUp, reached from either Dispose or the finalizer.
 */
using System;
using System.ComponentModel;

namespace talmeTor.Iguana.Plugin {
	/// <summary>
	/// Deriving from Component supplies the public Dispose() and a base finalizer, and both of them
	/// reach Dispose(bool) below; together with this class's own finalizer, that gives three routes
	/// into CleanUp.
	/// </summary>
	public class LogQuery:System.ComponentModel.Component {
		/// <summary>
		/// This class mirrors the pointer to struct IGClogQuery used by the log query entry points in the IG C API.
		/// </summary>
		IntPtr LogQueryHandle;
		// entry points
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryCreate", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryCreate(out IntPtr ReturnValue);
		/// <summary>
		/// Every entry point returns an IntPtr status that CheckResult treats as success when zero
		/// and as an error otherwise, so real results come back through out parameters. AddRef and
		/// Release adjust the native object's reference count, and this class pairs one AddRef per
		/// instance with one Release in CleanUp.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryAddRef", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryAddRef(IntPtr LogQueryHandle);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryRelease", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryRelease(IntPtr LogQueryHandle);
		/// <summary>
		/// String getters hand back a pointer to native multibyte text, which the properties
		/// convert with MultiByteString.getUniString; string setters pass the pointer taken from a
		/// MultiByteString built from the managed value.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetHost", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetHost(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetHost", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetHost(IntPtr LogQueryHandle, IntPtr MbValue);
		/// <summary>
		/// Port is a plain Int32 in both directions, with no conversion step between the managed
		/// and native value.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetPort", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetPort(IntPtr LogQueryHandle, out Int32 ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetPort", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetPort(IntPtr LogQueryHandle, Int32 Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetUsername", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetUsername(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetUsername", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetUsername(IntPtr LogQueryHandle, IntPtr MbValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetPassword", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetPassword(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetPassword", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetPassword(IntPtr LogQueryHandle, IntPtr MbValue);
		/// <summary>
		/// Boolean results are marshaled as a single byte (I1) rather than the default four-byte
		/// form, so the native getter writes one byte per flag.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetEncrypt", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetEncrypt(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetEncrypt", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetEncrypt(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetFilter", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetFilter(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetFilter", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetFilter(IntPtr LogQueryHandle, IntPtr MbValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetChannelName", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetChannelName(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetChannelName", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetChannelName(IntPtr LogQueryHandle, IntPtr MbValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetMessageLogId", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetMessageLogId(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetMessageLogId", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetMessageLogId(IntPtr LogQueryHandle, IntPtr MbValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeMessageMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeMessageMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeMessageMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeMessageMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeAckMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeAckMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeAckMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeAckMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeSuccessMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeSuccessMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeSuccessMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeSuccessMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeWarningMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeWarningMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeWarningMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeWarningMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeErrorMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeErrorMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeMarkedErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeMarkedErrorMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeMarkedErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeMarkedErrorMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeUnmarkedErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeUnmarkedErrorMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeUnmarkedErrorMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeUnmarkedErrorMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeInfoMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeInfoMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeInfoMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeInfoMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeDebugMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeDebugMessages(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeDebugMessages", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeDebugMessages(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeDeleted", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeDeleted(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeDeleted", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeDeleted(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeNonDeleted", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeNonDeleted(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeNonDeleted", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeNonDeleted(IntPtr LogQueryHandle, Boolean Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetIncludeSourceLogs", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetIncludeSourceLogs(IntPtr LogQueryHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out Boolean ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetIncludeSourceLogs", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetIncludeSourceLogs(IntPtr LogQueryHandle, Boolean Value);
		/// <summary>
		/// After and Before cross the boundary as doubles in OLE Automation date form, and the
		/// properties convert them with DateTime.FromOADate and ToOADate.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetAfter", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetAfter(IntPtr LogQueryHandle, out Double ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetAfter", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetAfter(IntPtr LogQueryHandle, Double Value);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryGetBefore", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryGetBefore(IntPtr LogQueryHandle, out Double ReturnValue);
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQuerySetBefore", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQuerySetBefore(IntPtr LogQueryHandle, Double Value);
		/// <summary>
		/// Execute yields a new native handle in its out parameter, which the managed Execute wraps
		/// in a LogQueryResult.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGClogQueryExecute", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGClogQueryExecute(IntPtr LogQueryHandle, out IntPtr ReturnValue);
		/// <summary>
		/// Takes no query handle, so it sets the encoding for the native library as a whole; it is
		/// called from the static constructor only.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("IGC", EntryPoint="IGCcharacterEncodingSetCharacterEncoding", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);
		/// <summary>
		/// Part of the Component pattern; Dispose(bool) disposes it only when disposing is true and
		/// it is not null.
		/// </summary>
		private System.ComponentModel.Container components = null;

		// handle stuff
		public LogQuery() {
			// The handle goes through a local so the field is set only after Create has returned
			// success; if CheckResult throws, LogQueryHandle keeps its default IntPtr.Zero and
			// CleanUp later skips Release.
			IntPtr TempHandle;
			CheckResult(IGClogQueryCreate(out TempHandle));
			LogQueryHandle = TempHandle;
			// AddRef gives this instance the reference that CleanUp's single Release returns. If
			// AddRef reports an error, the field is already set, so the finalizer will still call
			// Release on that handle.
			CheckResult(IGClogQueryAddRef(LogQueryHandle));
		}

		/// <summary>
		/// Wraps a handle obtained elsewhere. AddRef gives this instance its own reference, so the
		/// caller's reference and this one are released independently, and the caller still owns
		/// whatever reference it held before.
		/// </summary>
		public LogQuery(IntPtr Handle) {
			LogQueryHandle = Handle;
			CheckResult(IGClogQueryAddRef(LogQueryHandle));
		}

		/// <summary>
		/// Releases this instance's reference at most once: the zero check plus the reset to
		/// IntPtr.Zero make later calls do nothing. That matters because Dispose(), this finalizer
		/// and Component's finalizer can all reach here for the same object.
		/// </summary>
		private void CleanUp() {
			if (LogQueryHandle != IntPtr.Zero) {
				CheckResult(IGClogQueryRelease(LogQueryHandle));
				// Cleared only after Release has returned success; if CheckResult throws, the
				// field still holds the handle and a later call will try Release again.
				LogQueryHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Runs on the finalizer thread when Dispose() was never called. C# then runs Component's
		/// finalizer too, which calls Dispose(false) and so CleanUp a second time, where the zero
		/// check stops it.
		/// </summary>
		~LogQuery() {
			CleanUp();
		}

		/// <summary>
		/// Returns the raw handle without adding a reference, so the value is only valid while this
		/// object is alive and undisposed; after CleanUp it returns IntPtr.Zero.
		/// </summary>
		public IntPtr handle() {
			return LogQueryHandle;
		}

		// check for errors
		static void CheckResult(IntPtr Result) {
			// A zero status means success and returns at once; any other value is handed to
			// PluginException.ThrowPluginException. The method is static so the static constructor
			// can use it before any instance exists.
			if (Result != IntPtr.Zero) {
				PluginException.ThrowPluginException(Result);
			}
		}

		// log query methods and properties
		public LogQueryResult Execute() {
			IntPtr TempLogQueryResultHandle;
			CheckResult(IGClogQueryExecute(LogQueryHandle, out TempLogQueryResultHandle));
			// Keeps this object reachable until the native call has returned. Without it the
			// runtime may treat the object as dead once LogQueryHandle has been read, and the
			// finalizer could release the handle while native code is still using it.
			GC.KeepAlive(this);
			// Reached only when Execute reported success; the new LogQueryResult takes over the
			// returned handle.
			return new LogQueryResult(TempLogQueryResultHandle);
		}

		public String Host {
			get {
				IntPtr MbReturnValue;
				CheckResult(IGClogQueryGetHost(LogQueryHandle, out MbReturnValue));
				// The conversion runs before KeepAlive, so the query object and its native handle
				// are still alive while the returned pointer is read.
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				// The managed value is turned into a native multibyte buffer owned by MbValue, and
				// mbPtr() passes only that buffer's address.
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(IGClogQuerySetHost(LogQueryHandle, MbValue.mbPtr()));
				// Keeps MbValue reachable until the native setter has returned, so the buffer
				// behind the passed pointer is not reclaimed by the collector while native code
				// may still read it.
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		public Int32 Port {
			get {
				Int32 ReturnValue;
				// The value goes through unchanged in both directions; the managed side does no
				// range check, so a setter value such as -1 or 70000 reaches the native entry
				// point as is.
				CheckResult(IGClogQueryGetPort(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetPort(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public String Username {
			get {
				IntPtr MbReturnValue;
				CheckResult(IGClogQueryGetUsername(LogQueryHandle, out MbReturnValue));
				// Same pattern as Host: a native status check, conversion to a managed String,
				// then KeepAlive.
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				MultiByteString MbValue = new MultiByteString(value);
				// As in Host, MbValue must stay alive across the call because only its pointer is
				// passed.
				CheckResult(IGClogQuerySetUsername(LogQueryHandle, MbValue.mbPtr()));
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		public String Password {
			get {
				IntPtr MbReturnValue;
				CheckResult(IGClogQueryGetPassword(LogQueryHandle, out MbReturnValue));
				// Read back from the native object as text on each get; nothing is cached on the
				// managed side.
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				MultiByteString MbValue = new MultiByteString(value);
				// Stored natively through the same multibyte conversion as the other string
				// setters.
				CheckResult(IGClogQuerySetPassword(LogQueryHandle, MbValue.mbPtr()));
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		public Boolean Encrypt {
			get {
				Boolean ReturnValue;
				// The I1 marshaling maps a zero byte to false and any nonzero byte to true.
				CheckResult(IGClogQueryGetEncrypt(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				// Stored natively only; the managed side keeps no copy, so the getter always reads
				// back from the handle.
				CheckResult(IGClogQuerySetEncrypt(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public String Filter {
			get {
				IntPtr MbReturnValue;
				// The filter text is passed through as is, with no parsing or validation on the
				// managed side.
				CheckResult(IGClogQueryGetFilter(LogQueryHandle, out MbReturnValue));
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(IGClogQuerySetFilter(LogQueryHandle, MbValue.mbPtr()));
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		public String ChannelName {
			get {
				IntPtr MbReturnValue;
				CheckResult(IGClogQueryGetChannelName(LogQueryHandle, out MbReturnValue));
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				MultiByteString MbValue = new MultiByteString(value);
				// Same pattern as the other string setters, with MbValue kept alive until the call
				// returns.
				CheckResult(IGClogQuerySetChannelName(LogQueryHandle, MbValue.mbPtr()));
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		public String MessageLogId {
			get {
				IntPtr MbReturnValue;
				CheckResult(IGClogQueryGetMessageLogId(LogQueryHandle, out MbReturnValue));
				// Kept as a String in both directions, so the managed side places no limit on its
				// form.
				String ReturnValue = MultiByteString.getUniString(MbReturnValue);
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				MultiByteString MbValue = new MultiByteString(value);
				CheckResult(IGClogQuerySetMessageLogId(LogQueryHandle, MbValue.mbPtr()));
				GC.KeepAlive(MbValue);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Each Include flag below follows the same get/set pattern as Encrypt, with one native
		/// pair per flag. The managed side does not check the flags against each other, so for
		/// example IncludeMarkedErrorMessages can be set true while IncludeErrorMessages is false.
		/// </summary>
		public Boolean IncludeMessageMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeMessageMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeMessageMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeAckMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeAckMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeAckMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeSuccessMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeSuccessMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeSuccessMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeWarningMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeWarningMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeWarningMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeErrorMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeErrorMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeErrorMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Set and read independently of IncludeErrorMessages and IncludeUnmarkedErrorMessages.
		/// </summary>
		public Boolean IncludeMarkedErrorMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeMarkedErrorMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeMarkedErrorMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeUnmarkedErrorMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeUnmarkedErrorMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeUnmarkedErrorMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeInfoMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeInfoMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeInfoMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeDebugMessages {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeDebugMessages(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeDebugMessages(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Set independently of IncludeNonDeleted; nothing on the managed side stops both being
		/// false.
		/// </summary>
		public Boolean IncludeDeleted {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeDeleted(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeDeleted(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public Boolean IncludeNonDeleted {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeNonDeleted(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeNonDeleted(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Same single-byte flag pattern as the other Include properties.
		/// </summary>
		public Boolean IncludeSourceLogs {
			get {
				Boolean ReturnValue;
				CheckResult(IGClogQueryGetIncludeSourceLogs(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				return ReturnValue;
			}
			set {
				CheckResult(IGClogQuerySetIncludeSourceLogs(LogQueryHandle, value));
				GC.KeepAlive(this);
			}
		}

		public DateTime After {
			get {
				Double ReturnValue;
				CheckResult(IGClogQueryGetAfter(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				// FromOADate treats the integer part as days from the OLE Automation epoch and the
				// fraction as the time of day, so 1.5 means noon of the day after the epoch. A
				// double outside the range FromOADate accepts makes it throw ArgumentException,
				// after KeepAlive has run.
				return DateTime.FromOADate(ReturnValue);
			}
			set {
				// ToOADate ignores the Kind, so a local and a UTC time with the same clock reading
				// send the same double; default(DateTime) is sent as 0.0, which reads back as the
				// epoch midnight rather than DateTime.MinValue.
				CheckResult(IGClogQuerySetAfter(LogQueryHandle, value.ToOADate()));
				GC.KeepAlive(this);
			}
		}

		public DateTime Before {
			get {
				Double ReturnValue;
				CheckResult(IGClogQueryGetBefore(LogQueryHandle, out ReturnValue));
				GC.KeepAlive(this);
				// Converted the same way as After, so the same range and epoch rules apply.
				return DateTime.FromOADate(ReturnValue);
			}
			set {
				// As with After, the Kind is dropped and only the clock reading is sent.
				CheckResult(IGClogQuerySetBefore(LogQueryHandle, value.ToOADate()));
				GC.KeepAlive(this);
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Called with true from Component.Dispose() and with false from Component's finalizer.
		/// CleanUp runs in both cases because the native reference must be returned either way,
		/// while components is touched only when disposing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			CleanUp();

			if( disposing && components != null )
				components.Dispose();
			// Lets Component finish its own teardown, such as raising its Disposed event when
			// disposing.
			base.Dispose( disposing );
		}
		#endregion

		// Make sure the .NET runtime is a supported version.
		static LogQuery() {
			// Accepts any major version below 4 and 4.0 exactly: 2.0 and 4.0 pass, 4.1 fails on
			// the minor test and 5.0 fails on the major test. Because this runs in a static
			// constructor, the exception surfaces wrapped in TypeInitializationException, and the
			// type stays unusable for the rest of the application domain.
			if (System.Environment.Version.Major > 4 || (System.Environment.Version.Major == 4 && System.Environment.Version.Minor > 0)) {
				// The version is an unsupported version.
				// The application should be rebuilt with a supported version of the .NET framework.
				throw new PluginException("The .NET runtime version " + System.Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");
			}

			// Set the character encoding UTF-8
			MultiByteString CharEncoding = new MultiByteString("UTF-8");
			// Runs once per application domain, before the first instance is created, so the
			// encoding is set before any instance calls a native entry point.
			CheckResult(IGCcharacterEncodingSetCharacterEncoding(CharEncoding.mbPtr()));
			// Keeps CharEncoding alive until the native call has returned, as MbValue is kept
			// alive in the string setters.
			GC.KeepAlive(CharEncoding);
		}
	}
}
