/*
 * Wraps a native log-query result object held as an IntPtr handle, and exposes its success flag,
 * error text and messages as managed members. Every native call returns an IntPtr that is zero on
 * success, and CheckResult turns any other value into a thrown PluginException. Each instance
 * calls AddRef once when it is built and Release once in CleanUp, which the finalizer runs.
 * Getters call GC.KeepAlive after the native call, so the finalizer cannot release the handle
 * while that call still uses it. The nested MessageCollection reads messages by index through the
 * owner's handle.
 */
using System;
using System.Runtime.InteropServices;
namespace talmeTor.Iguana.Plugin
{
    public class LogQueryResult
    {
   /// <summary>
   /// Set to zero by CleanUp, which checks for zero first, so a second CleanUp does nothing.
   /// </summary>
   private IntPtr LogQueryResultHandle;
   /// <summary>
   /// Built in both constructors and bound to this instance; it holds no handle of its own and
   /// reads through the owner's.
   /// </summary>
   public readonly MessageCollection Message;
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultCreate (out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultAddRef (IntPtr LogQueryResultHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultRelease (IntPtr LogQueryResultHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultGetSuccess (IntPtr LogQueryResultHandle, [MarshalAsAttribute(UnmanagedType.I1)] out bool ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultGetErrorDescription (IntPtr LogQueryResultHandle, out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultGetMessage (IntPtr LogQueryResultHandle, int MessageIndex, out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGClogQueryResultCountOfMessage (IntPtr LogQueryResultHandle, out int ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding (IntPtr MbCharacterEncoding);
   public LogQueryResult ()
   {
      IntPtr Result;
      // Create fills Result, and the AddRef that follows is the hold that the single Release in
      // CleanUp gives back.
      CheckResult (IGClogQueryResultCreate ( out Result));
      LogQueryResultHandle=Result;
      CheckResult (IGClogQueryResultAddRef (LogQueryResultHandle));
      Message=new MessageCollection(this);
   }
   public LogQueryResult (IntPtr Handle)
   {
      // Adopts an existing handle without calling Create; the AddRef below is paired with the
      // Release in CleanUp.
      LogQueryResultHandle=Handle;
      CheckResult (IGClogQueryResultAddRef (LogQueryResultHandle));
      Message=new MessageCollection(this);
   }
   private void CleanUp()
   {
      if (LogQueryResultHandle!=IntPtr.Zero)
      {
         CheckResult (IGClogQueryResultRelease (LogQueryResultHandle));
         LogQueryResultHandle=IntPtr.Zero;
      }
   }
   ~LogQueryResult()
   {
      CleanUp();
   }
   public IntPtr handle()
   {
      return LogQueryResultHandle;
   }
   static private void CheckResult (IntPtr Result)
   {
      // Zero means success; any other value is an error handle, and ThrowPluginException always
      // throws for it.
      if (Result!=IntPtr.Zero)
      {
         PluginException.ThrowPluginException (Result);
      }
   }
   public bool Success
   {
      get
      {
         bool Result;
         CheckResult (IGClogQueryResultGetSuccess (LogQueryResultHandle, out Result));
         GC.KeepAlive(this);
         return Result;
      }
   }
   public string ErrorDescription
   {
      get
      {
         IntPtr mbResult;
         CheckResult (IGClogQueryResultGetErrorDescription (LogQueryResultHandle, out mbResult));
         // Copies the UTF-8 bytes into a managed string; a zero pointer gives null.
         String Result=MultiByteString.getUniString(mbResult);
         GC.KeepAlive(this);
         return Result;
      }
   }
   static LogQueryResult()
   {
      int net_version_major = System.Environment.Version.Major;
      int net_version_minor = System.Environment.Version.Minor;

      // Type initialization fails on any runtime above 4.0: 4.5 or 5.0 throw, while 2.0 and 4.0
      // pass.
      if (net_version_major > 4 || (net_version_major == 4 && net_version_minor > 0))
      {
         throw new PluginException("The .NET runtime version " + System.Environment.Version + " is not supported. Please contact talmeTor for an updated version.");
      }

      // Sets the native character encoding to UTF-8 to match MultiByteString, before any instance
      // exists; KeepAlive keeps the buffer alive until the native call has returned.
      MultiByteString CharacterEncoding=new MultiByteString("UTF-8");
      CheckResult (IGCcharacterEncodingSetCharacterEncoding (CharacterEncoding.mbPtr()));
      GC.KeepAlive(CharacterEncoding);
   }
   public class MessageCollection
   {
      private readonly LogQueryResult Owner;
      internal MessageCollection (LogQueryResult iOwner)
      {
         Owner=iOwner;
      }
      public LogMessage this [int index]
      {
         get
         {
            IntPtr Result;
            // The index is passed on unchanged; a non-zero result throws before any LogMessage is
            // built.
            LogQueryResult.CheckResult (LogQueryResult.IGClogQueryResultGetMessage (Owner.LogQueryResultHandle, index, out Result));
            // The collection holds Owner in a field, so keeping the collection reachable keeps the
            // owner and its handle reachable too.
            GC.KeepAlive(this);
            return new LogMessage(Result);
         }
      }
      public int Count
      {
         get
         {
            int Result=0;
            // Result starts at 0, but an error throws, so a failed call never returns that 0.
            LogQueryResult.CheckResult (LogQueryResult.IGClogQueryResultCountOfMessage (Owner.LogQueryResultHandle, out Result));
            GC.KeepAlive(this);
            return Result;
         }
      }
   }
   }
}
