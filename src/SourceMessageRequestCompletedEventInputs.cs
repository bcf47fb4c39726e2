/*
 * Wraps the native input object of a message-request-completed event, and reads its plugin message
 * id, message log id and processed flag. Source builds one from the native Inputs pointer of each
 * callback through the IntPtr constructor. That constructor adds a reference, which CleanUp
 * releases when the finalizer runs. The constructor with no arguments creates a new native object
 * instead. Failing native calls throw PluginException through CheckResult, and each getter keeps
 * the wrapper alive until its native call has returned.
 */
using System;
using System.Runtime.InteropServices;
namespace talmeTor.Iguana.Plugin
{
   public class SourceMessageRequestCompletedEventInputs
   {
   /// <summary>
   /// Set to zero by CleanUp, which checks for zero first, so the release happens at most once.
   /// </summary>
   private IntPtr SourceMessageRequestCompletedEventInputsHandle;
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsCreate (out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsAddRef (IntPtr SourceMessageRequestCompletedEventInputsHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsRelease (IntPtr SourceMessageRequestCompletedEventInputsHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsGetPluginMessageId (IntPtr SourceMessageRequestCompletedEventInputsHandle, out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsGetMessageLogId (IntPtr SourceMessageRequestCompletedEventInputsHandle, out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventInputsGetMessageProcessed (IntPtr SourceMessageRequestCompletedEventInputsHandle, [MarshalAsAttribute(UnmanagedType.I1)] out bool ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding (IntPtr MbCharacterEncoding);
   public SourceMessageRequestCompletedEventInputs ()
   {
      IntPtr Result;
      // Create fills Result, and the AddRef that follows is paired with the single Release in
      // CleanUp.
      CheckResult (IGCsourceMessageRequestCompletedEventInputsCreate ( out Result));
      SourceMessageRequestCompletedEventInputsHandle=Result;
      CheckResult (IGCsourceMessageRequestCompletedEventInputsAddRef (SourceMessageRequestCompletedEventInputsHandle));
   }
   public SourceMessageRequestCompletedEventInputs (IntPtr Handle)
   {
      // Adopts the callback's handle as given; the AddRef lets this wrapper hold it until its own
      // CleanUp.
      SourceMessageRequestCompletedEventInputsHandle=Handle;
      CheckResult (IGCsourceMessageRequestCompletedEventInputsAddRef (SourceMessageRequestCompletedEventInputsHandle));
   }
   private void CleanUp()
   {
      if (SourceMessageRequestCompletedEventInputsHandle!=IntPtr.Zero)
      {
         // If Release reports an error, the exception is thrown here, inside the finalizer that
         // called CleanUp.
         CheckResult (IGCsourceMessageRequestCompletedEventInputsRelease (SourceMessageRequestCompletedEventInputsHandle));
         SourceMessageRequestCompletedEventInputsHandle=IntPtr.Zero;
      }
   }
   ~SourceMessageRequestCompletedEventInputs()
   {
      CleanUp();
   }
   public IntPtr handle()
   {
      return SourceMessageRequestCompletedEventInputsHandle;
   }
   static private void CheckResult (IntPtr Result)
   {
      // Zero means success; any other value is an error handle and always leads to a throw.
      if (Result!=IntPtr.Zero)
      {
         PluginException.ThrowPluginException (Result);
      }
   }
   public string PluginMessageId
   {
      get
      {
         IntPtr mbResult;
         CheckResult (IGCsourceMessageRequestCompletedEventInputsGetPluginMessageId (SourceMessageRequestCompletedEventInputsHandle, out mbResult));
         // Copies the UTF-8 text into a managed string; a zero pointer gives null rather than an
         // empty string.
         String Result=MultiByteString.getUniString(mbResult);
         GC.KeepAlive(this);
         return Result;
      }
   }
   public string MessageLogId
   {
      get
      {
         IntPtr mbResult;
         CheckResult (IGCsourceMessageRequestCompletedEventInputsGetMessageLogId (SourceMessageRequestCompletedEventInputsHandle, out mbResult));
         // Same conversion as PluginMessageId: UTF-8 decoded up to the first zero byte, and null
         // for a zero pointer.
         String Result=MultiByteString.getUniString(mbResult);
         GC.KeepAlive(this);
         return Result;
      }
   }
   public bool MessageProcessed
   {
      get
      {
         bool Result;
         // The marshalled one-byte native flag is returned as given.
         CheckResult (IGCsourceMessageRequestCompletedEventInputsGetMessageProcessed (SourceMessageRequestCompletedEventInputsHandle, out Result));
         GC.KeepAlive(this);
         return Result;
      }
   }
   static SourceMessageRequestCompletedEventInputs()
   {
      int net_version_major = System.Environment.Version.Major;
      int net_version_minor = System.Environment.Version.Minor;

      // Type initialization fails on runtimes above 4.0, such as 4.5, so no instance can be made
      // there.
      if (net_version_major > 4 || (net_version_major == 4 && net_version_minor > 0))
      {
         throw new PluginException("The .NET runtime version " + System.Environment.Version + " is not supported. Please contact talmeTor for an updated version.");
      }

      // Sets UTF-8 as the native encoding, which matches how getUniString decodes the string
      // getters.
      MultiByteString CharacterEncoding=new MultiByteString("UTF-8");
      CheckResult (IGCcharacterEncodingSetCharacterEncoding (CharacterEncoding.mbPtr()));
      GC.KeepAlive(CharacterEncoding);
   }
   }
}
