using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace talmeTor.Iguana.Plugin
{
  #region SourceMessageRequestedEventOutputs class
  /// <summary>
  /// A source message requested event.
  /// Called each time a message is requested from this source.
  /// May be called from multiple threads.
  /// </summary>
  public class SourceMessageRequestedEventOutputs
  {
    #region native dll imports
    /// <summary>
    /// All calls below follow the same rule: a zero result is success and anything else is thrown
    /// as a PluginException.
    /// </summary>
    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsCreate")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsCreate(out IntPtr ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsAddRef")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsAddRef(IntPtr SourceMessageRequestedEventOutputsHandle);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsRelease")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsRelease(IntPtr SourceMessageRequestedEventOutputsHandle);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsGetOutboundMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsGetOutboundMessage(IntPtr SourceMessageRequestedEventOutputsHandle, out IntPtr ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsSetOutboundMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsSetOutboundMessage(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsGetPluginMessageId")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsGetPluginMessageId(IntPtr SourceMessageRequestedEventOutputsHandle, out IntPtr ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsSetPluginMessageId")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsSetPluginMessageId(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbValue);

    /// <summary>
    /// The returned flag is marshalled as a single byte so it matches a one-byte native bool.
    /// </summary>
    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsGetStopChannelFlag")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsGetStopChannelFlag(IntPtr SourceMessageRequestedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsSetStopChannelFlag")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsSetStopChannelFlag(IntPtr SourceMessageRequestedEventOutputsHandle, bool Value);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsGetStopChannelErrorFlag")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsGetStopChannelErrorFlag(IntPtr SourceMessageRequestedEventOutputsHandle, [MarshalAs(UnmanagedType.I1)]out bool ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsSetStopChannelErrorFlag")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsSetStopChannelErrorFlag(IntPtr SourceMessageRequestedEventOutputsHandle, bool Value);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsGetStopChannelReason")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsGetStopChannelReason(IntPtr SourceMessageRequestedEventOutputsHandle, out IntPtr ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsSetStopChannelReason")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsSetStopChannelReason(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsAddErrorLogMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsAddErrorLogMessage(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbErrorLogMessage);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsAddWarningLogMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsAddWarningLogMessage(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbWarningLogMessage);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsAddInfoLogMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsAddInfoLogMessage(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbInfoLogMessage);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventOutputsAddDebugLogMessage")]
    private static extern IntPtr IGCsourceMessageRequestedEventOutputsAddDebugLogMessage(IntPtr SourceMessageRequestedEventOutputsHandle, IntPtr MbDebugLogMessage);

    [DllImport("IGC", EntryPoint = "IGCcharacterEncodingSetCharacterEncoding")]
    private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);

    #endregion
    #region fields;
    /// <summary>
    /// Holds one native reference taken in the constructor; zero means it was released or never
    /// set.
    /// </summary>
    private IntPtr SourceMessageRequestedEventOutputsHandle;

    #endregion
    #region constructors
    /// <summary>
    /// A source message requested event.
    /// Called each time a message is requested from this source.
    /// May be called from multiple threads.
    ///
    /// This constructor should not be called by plugin developers.
    /// </summary>
    public SourceMessageRequestedEventOutputs()
    {
      IntPtr SourceMessageRequestedEventOutputsTempHandle;
      // Filled through a local so that a failed create leaves the field zero and CleanUp skips the
      // release.
      CheckResult(IGCsourceMessageRequestedEventOutputsCreate(out SourceMessageRequestedEventOutputsTempHandle));
      SourceMessageRequestedEventOutputsHandle = SourceMessageRequestedEventOutputsTempHandle;
      // Adds this wrapper's own reference; CleanUp releases only this one.
      CheckResult(IGCsourceMessageRequestedEventOutputsAddRef(SourceMessageRequestedEventOutputsHandle));
    }

    /// <summary>
    /// A source message requested event.
    /// Called each time a message is requested from this source.
    /// May be called from multiple threads.
    ///
    /// This constructor should not be called by plugin developers.
    /// </summary>
    public SourceMessageRequestedEventOutputs( IntPtr Handle)
    {
      // The caller's reference is left alone; the one added here is the one CleanUp gives back.
      SourceMessageRequestedEventOutputsHandle = Handle;
      CheckResult(IGCsourceMessageRequestedEventOutputsAddRef(SourceMessageRequestedEventOutputsHandle));
    }

    /// <summary>
    /// Cleanup when finished.  Called when the garbage collector collects this object.
    /// </summary>
    private void CleanUp()
    {
      // Resetting to zero after release keeps a repeated CleanUp from releasing twice.
      if (SourceMessageRequestedEventOutputsHandle != IntPtr.Zero) {
        CheckResult(IGCsourceMessageRequestedEventOutputsRelease(SourceMessageRequestedEventOutputsHandle));
        SourceMessageRequestedEventOutputsHandle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Destructor.  Called when the garbage collector collects this object.
    /// </summary>
    ~SourceMessageRequestedEventOutputs()
    {
      CleanUp();
    }

    /// <summary>
    /// Returns the opaque SourceMessageRequestedEventOutputs handle.
    /// </summary>
    public IntPtr handle()
    {
      return SourceMessageRequestedEventOutputsHandle;
    }

    #endregion
    #region private methods
    /// <summary>
    /// Zero means success; any other value is handed to PluginException, which throws.
    /// </summary>
    private static void CheckResult(IntPtr Result)
    {
      if (Result != IntPtr.Zero) {
        PluginException.ThrowPluginException(Result);
      }
    }

    #endregion
      #region public methods
      /// <summary>
      /// Add an error message to the log.
      ///		This is a convenience method.  It is exactly equivalent to calling Log on the ILogFactory with LogLevel = plugin.logLevel.error.
      ///		You should call this whenever you catch an exception, before exiting execute or thread_run.
      /// </summary>
      /// <param name="ErrorLogMessage">The error message to log.</param>
      public void AddErrorLogMessage(string ErrorLogMessage)
      {
        // The string is converted to the multibyte encoding chosen in the static constructor
        // before it crosses into native code.
        MultiByteString MbErrorLogMessage = new MultiByteString(ErrorLogMessage);
        CheckResult(IGCsourceMessageRequestedEventOutputsAddErrorLogMessage(SourceMessageRequestedEventOutputsHandle, MbErrorLogMessage.mbPtr()));
        GC.KeepAlive(MbErrorLogMessage);
        // Keeps the wrapper reachable until the native call returns; without it the finalizer
        // could release the handle while the call is still using it.
        GC.KeepAlive(this);
      }

      /// <summary>
      /// Add a warning message to the log.
      ///		This is a convenience method.  It is exactly equivalent to calling Log on the ILogFactory with LogLevel = plugin.logLevel.warning.
      /// </summary>
      /// <param name="WarningLogMessage">The warning message to log.</param>
      public void AddWarningLogMessage(string WarningLogMessage)
      {
        MultiByteString MbWarningLogMessage = new MultiByteString(WarningLogMessage);
        // Without the KeepAlive below, the finalizer could release the handle during this call.
        CheckResult(IGCsourceMessageRequestedEventOutputsAddWarningLogMessage(SourceMessageRequestedEventOutputsHandle, MbWarningLogMessage.mbPtr()));
        GC.KeepAlive(MbWarningLogMessage);
        GC.KeepAlive(this);
      }

      /// <summary>
      /// Add an informational message to the log.
      ///		This is a convenience method.  It is exactly equivalent to calling Log on the ILogFactory with LogLevel = plugin.logLevel.info.
      /// </summary>
      /// <param name="InfoLogMessage">The information message to log.</param>
      public void AddInfoLogMessage(string InfoLogMessage)
      {
        MultiByteString MbInfoLogMessage = new MultiByteString(InfoLogMessage);
        // The handle is only read here, so the KeepAlive below is what holds the object alive
        // through the native call.
        CheckResult(IGCsourceMessageRequestedEventOutputsAddInfoLogMessage(SourceMessageRequestedEventOutputsHandle, MbInfoLogMessage.mbPtr()));
        GC.KeepAlive(MbInfoLogMessage);
        GC.KeepAlive(this);
      }

      /// <summary>
      /// Add a debug message to the log.
      ///		This is a convenience method.  It is exactly equivalent to calling Log on the ILogFactory with LogLevel = plugin.logLevel.debug.
      /// </summary>
      /// <param name="DebugLogMessage">The debug message to log.</param>
      public void AddDebugLogMessage(string DebugLogMessage)
      {
        MultiByteString MbDebugLogMessage = new MultiByteString(DebugLogMessage);
        // Same pattern as the other log methods: convert, call, then keep the wrapper alive past
        // the call.
        CheckResult(IGCsourceMessageRequestedEventOutputsAddDebugLogMessage(SourceMessageRequestedEventOutputsHandle, MbDebugLogMessage.mbPtr()));
        GC.KeepAlive(MbDebugLogMessage);
        GC.KeepAlive(this);
      }

      #endregion
      #region public properties

      /// <summary>
      /// The message to send to the destination component.
      /// </summary>
      public string OutboundMessage
      {
        get
        {
          IntPtr OutboundMessagePtr;
          // The native side returns a string pointer, and the managed copy is made before the
          // KeepAlive so the native memory is read while the object still lives.
          CheckResult(IGCsourceMessageRequestedEventOutputsGetOutboundMessage(SourceMessageRequestedEventOutputsHandle, out OutboundMessagePtr));
          string OutboundMessageTemp = MultiByteString.getUniString(OutboundMessagePtr);
          GC.KeepAlive(this);
          return OutboundMessageTemp;
        }
        set
        {
          // The value is converted before the call; the KeepAlive below keeps the handle valid
          // while it is stored.
          MultiByteString MbValue = new MultiByteString(value);
          CheckResult(IGCsourceMessageRequestedEventOutputsSetOutboundMessage(SourceMessageRequestedEventOutputsHandle, MbValue.mbPtr()));
          GC.KeepAlive(MbValue);
          GC.KeepAlive(this);
        }
      }

      /// <summary>
      /// The identifier for this message used in the plugin.
      /// </summary>
      public string PluginMessageId
      {
        get
        {
          IntPtr PluginMessageIdPtr;
          // Copied into a managed string before KeepAlive so the native data is read while the
          // wrapper is still alive.
          CheckResult(IGCsourceMessageRequestedEventOutputsGetPluginMessageId(SourceMessageRequestedEventOutputsHandle, out PluginMessageIdPtr));
          string PluginMessageIdTemp = MultiByteString.getUniString(PluginMessageIdPtr);
          GC.KeepAlive(this);
          return PluginMessageIdTemp;
        }
        set
        {
          MultiByteString MbValue = new MultiByteString(value);
          CheckResult(IGCsourceMessageRequestedEventOutputsSetPluginMessageId(SourceMessageRequestedEventOutputsHandle, MbValue.mbPtr()));
          GC.KeepAlive(MbValue);
          GC.KeepAlive(this);
        }
      }

      /// <summary>
      /// Set to stop the execution of all further plugins and running the source.
      ///		Normally, you should not use this method.  Simply return false from execute when the source has finished doing work.  When execute is next called, it will be called with source.hasStopped = true, and you should do work there.
      ///		This is intended to provide a means of immediately stopping all work in the plugin.
      /// </summary>
      public bool StopChannelFlag
      {
        get
        {
          bool ReturnValue;
          // The out flag is marshalled as one byte; KeepAlive follows so the handle cannot be
          // finalized mid-call.
          CheckResult(IGCsourceMessageRequestedEventOutputsGetStopChannelFlag(SourceMessageRequestedEventOutputsHandle, out ReturnValue));
          GC.KeepAlive(this);
          return ReturnValue;
        }
        set
        {
          // The bool is passed with default marshalling, unlike the getter's explicit one-byte out
          // value.
          CheckResult(IGCsourceMessageRequestedEventOutputsSetStopChannelFlag(SourceMessageRequestedEventOutputsHandle, value));
          GC.KeepAlive(this);
        }
      }

      /// <summary>
      /// Set to cause all further plugins to fail to execute and stop processing.
      ///		Normally, you should not use this method.  Simply throw an exception from execute when the source fails.  When execute is next called, it will be called with source.hasStopped = true, and you should do work there.
      ///		This is intended to provide a means of immediately stopping all work in the plugin.
      /// </summary>
      public bool StopChannelErrorFlag
      {
        get
        {
          bool ReturnValue;
          CheckResult(IGCsourceMessageRequestedEventOutputsGetStopChannelErrorFlag(SourceMessageRequestedEventOutputsHandle, out ReturnValue));
          GC.KeepAlive(this);
          return ReturnValue;
        }
        set
        {
          // The handle stays valid through this call only because of the KeepAlive that follows.
          CheckResult(IGCsourceMessageRequestedEventOutputsSetStopChannelErrorFlag(SourceMessageRequestedEventOutputsHandle, value));
          GC.KeepAlive(this);
        }
      }

      /// <summary>
      /// The message to write to the error log.
      ///		Normally, you should not use this method.  Instead throw an exception from execute when the source fails and the errors will be logged.
      ///		This is intended to provide a means of logging errors when the plugin is using a smart run-time.
      /// </summary>
      public string StopChannelReason
      {
        get
        {
          IntPtr StopChannelReasonPtr;
          // The native string is copied into a managed string before KeepAlive releases the
          // guarantee on the handle.
          CheckResult(IGCsourceMessageRequestedEventOutputsGetStopChannelReason(SourceMessageRequestedEventOutputsHandle, out StopChannelReasonPtr));
          string StopChannelReasonTemp = MultiByteString.getUniString(StopChannelReasonPtr);
          GC.KeepAlive(this);
          return StopChannelReasonTemp;
        }
        set
        {
          // Converted with the encoding set in the static constructor, so native readers see the
          // same text.
          MultiByteString MbValue = new MultiByteString(value);
          CheckResult(IGCsourceMessageRequestedEventOutputsSetStopChannelReason(SourceMessageRequestedEventOutputsHandle, MbValue.mbPtr()));
          GC.KeepAlive(MbValue);
          GC.KeepAlive(this);
        }
      }

      #endregion
    #region static constructor
    static SourceMessageRequestedEventOutputs()
    {
      int major = System.Environment.Version.Major;
      int minor = System.Environment.Version.Minor;
      // Only runtime version 4.0 is accepted; anything with a higher major or minor number throws
      // here, before any instance exists.
      if ((major > 4) || ((major == 4) && (minor > 0)))
        throw new PluginException("The .NET runtime version " + System.Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");

      MultiByteString mb_character_encoding = new MultiByteString("UTF-8");  //set the default managed encoding string
      // Each wrapper type sets the same UTF-8 encoding, so whichever type loads first puts it in
      // place.
      CheckResult(IGCcharacterEncodingSetCharacterEncoding(mb_character_encoding.mbPtr()));
      GC.KeepAlive(mb_character_encoding);
    }
    #endregion
  }
  #endregion
}
#pragma warning restore 1591
