using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace talmeTor.Iguana.Plugin
{
  #region SourceMessageRequestedEventInputs class
  /// <summary>
  /// A source message requested event.
  /// Called each time a message is requested from this source.
  /// May be called from multiple threads.
  /// </summary>
  public class SourceMessageRequestedEventInputs
  {
    #region native dll imports
    /// <summary>
    /// Every native entry point returns a status pointer where zero means success; any other value
    /// goes through CheckResult and becomes a PluginException.
    /// </summary>
    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventInputsCreate")]
    private static extern IntPtr IGCsourceMessageRequestedEventInputsCreate(out IntPtr ReturnValue);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventInputsAddRef")]
    private static extern IntPtr IGCsourceMessageRequestedEventInputsAddRef(IntPtr SourceMessageRequestedEventInputsHandle);

    [DllImport("IGC", EntryPoint = "IGCsourceMessageRequestedEventInputsRelease")]
    private static extern IntPtr IGCsourceMessageRequestedEventInputsRelease(IntPtr SourceMessageRequestedEventInputsHandle);

    [DllImport("IGC", EntryPoint = "IGCcharacterEncodingSetCharacterEncoding")]
    private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding(IntPtr MbCharacterEncoding);

    #endregion
    #region fields;
    /// <summary>
    /// Holds one native reference taken in the constructor; zero means no reference is held, either
    /// released or never set.
    /// </summary>
    private IntPtr SourceMessageRequestedEventInputsHandle;

    #endregion
    #region constructors
    /// <summary>
    /// A source message requested event.
    /// Called each time a message is requested from this source.
    /// May be called from multiple threads.
    ///
    /// This constructor should not be called by plugin developers.
    /// </summary>
    public SourceMessageRequestedEventInputs()
    {
      IntPtr SourceMessageRequestedEventInputsTempHandle;
      // The handle goes into a local first, so the field stays zero if creation throws and CleanUp
      // then has nothing to release.
      CheckResult(IGCsourceMessageRequestedEventInputsCreate(out SourceMessageRequestedEventInputsTempHandle));
      SourceMessageRequestedEventInputsHandle = SourceMessageRequestedEventInputsTempHandle;
      // This wrapper takes its own reference on top of the one from creation, and CleanUp gives
      // back only this one.
      CheckResult(IGCsourceMessageRequestedEventInputsAddRef(SourceMessageRequestedEventInputsHandle));
    }

    /// <summary>
    /// A source message requested event.
    /// Called each time a message is requested from this source.
    /// May be called from multiple threads.
    ///
    /// This constructor should not be called by plugin developers.
    /// </summary>
    public SourceMessageRequestedEventInputs( IntPtr Handle)
    {
      // The caller keeps its own reference; this wrapper adds one that CleanUp releases, so both
      // sides can let go independently.
      SourceMessageRequestedEventInputsHandle = Handle;
      CheckResult(IGCsourceMessageRequestedEventInputsAddRef(SourceMessageRequestedEventInputsHandle));
    }

    /// <summary>
    /// Cleanup when finished.  Called when the garbage collector collects this object.
    /// </summary>
    private void CleanUp()
    {
      // The zero check and the reset below make a second CleanUp call a no-op instead of a double
      // release.
      if (SourceMessageRequestedEventInputsHandle != IntPtr.Zero) {
        CheckResult(IGCsourceMessageRequestedEventInputsRelease(SourceMessageRequestedEventInputsHandle));
        SourceMessageRequestedEventInputsHandle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Destructor.  Called when the garbage collector collects this object.
    /// </summary>
    ~SourceMessageRequestedEventInputs()
    {
      CleanUp();
    }

    /// <summary>
    /// Returns the opaque SourceMessageRequestedEventInputs handle.
    /// </summary>
    public IntPtr handle()
    {
      return SourceMessageRequestedEventInputsHandle;
    }

    #endregion
    #region private methods
    private static void CheckResult(IntPtr Result)
    {
      if (Result != IntPtr.Zero) {
        PluginException.ThrowPluginException(Result);
      }
    }

    #endregion
    #region static constructor
    /// <summary>
    /// Runs once before first use of the type; on a runtime newer than 4.0, for example 4.5, it
    /// throws and the type cannot be used.
    /// </summary>
    static SourceMessageRequestedEventInputs()
    {
      int major = System.Environment.Version.Major;
      int minor = System.Environment.Version.Minor;
      if ((major > 4) || ((major == 4) && (minor > 0)))
        throw new PluginException("The .NET runtime version " + System.Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version.");

      MultiByteString mb_character_encoding = new MultiByteString("UTF-8");  //set the default managed encoding string
      // Sets the native string encoding to UTF-8 so strings passed through MultiByteString decode
      // the same way on both sides.
      CheckResult(IGCcharacterEncodingSetCharacterEncoding(mb_character_encoding.mbPtr()));
      GC.KeepAlive(mb_character_encoding);
    }
    #endregion
  }
  #endregion
}
#pragma warning restore 1591
