/*
 * Wraps the native output object of a message-request-completed event, with only creation,
 * reference counting and handle access. Source builds one from the Outputs pointer of each
 * callback through the IntPtr constructor, which adds a reference that CleanUp releases from the
 * finalizer. The raw pointer is available through handle().
 */
using System;
using System.Runtime.InteropServices;
namespace talmeTor.Iguana.Plugin
{
   public class SourceMessageRequestCompletedEventOutputs
   {
   /// <summary>
   /// Set to zero once CleanUp has released it, so the finalizer's CleanUp runs the release at most
   /// once.
   /// </summary>
   private IntPtr SourceMessageRequestCompletedEventOutputsHandle;
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventOutputsCreate (out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventOutputsAddRef (IntPtr SourceMessageRequestCompletedEventOutputsHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceMessageRequestCompletedEventOutputsRelease (IntPtr SourceMessageRequestCompletedEventOutputsHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding (IntPtr MbCharacterEncoding);
   public SourceMessageRequestCompletedEventOutputs ()
   {
      IntPtr Result;
      // Create fills Result, and the AddRef after it is balanced by the Release in CleanUp.
      CheckResult (IGCsourceMessageRequestCompletedEventOutputsCreate ( out Result));
      SourceMessageRequestCompletedEventOutputsHandle=Result;
      CheckResult (IGCsourceMessageRequestCompletedEventOutputsAddRef (SourceMessageRequestCompletedEventOutputsHandle));
   }
   public SourceMessageRequestCompletedEventOutputs (IntPtr Handle)
   {
      SourceMessageRequestCompletedEventOutputsHandle=Handle;
      // Adopts the callback's handle; the AddRef is paired with the Release in CleanUp.
      CheckResult (IGCsourceMessageRequestCompletedEventOutputsAddRef (SourceMessageRequestCompletedEventOutputsHandle));
   }
   private void CleanUp()
   {
      if (SourceMessageRequestCompletedEventOutputsHandle!=IntPtr.Zero)
      {
         CheckResult (IGCsourceMessageRequestCompletedEventOutputsRelease (SourceMessageRequestCompletedEventOutputsHandle));
         SourceMessageRequestCompletedEventOutputsHandle=IntPtr.Zero;
      }
   }
   ~SourceMessageRequestCompletedEventOutputs()
   {
      CleanUp();
   }
   public IntPtr handle()
   {
      return SourceMessageRequestCompletedEventOutputsHandle;
   }
   static private void CheckResult (IntPtr Result)
   {
      if (Result!=IntPtr.Zero)
      {
         PluginException.ThrowPluginException (Result);
      }
   }
   static SourceMessageRequestCompletedEventOutputs()
   {
      int net_version_major = System.Environment.Version.Major;
      int net_version_minor = System.Environment.Version.Minor;

      // Type initialization fails on runtimes above 4.0, such as 4.5; 4.0 and earlier continue.
      if (net_version_major > 4 || (net_version_major == 4 && net_version_minor > 0))
      {
         throw new PluginException("The .NET runtime version " + System.Environment.Version + " is not supported. Please contact talmeTor for an updated version.");
      }

      // Sets UTF-8 as the native encoding; KeepAlive holds the buffer until the native call has
      // returned.
      MultiByteString CharacterEncoding=new MultiByteString("UTF-8");
      CheckResult (IGCcharacterEncodingSetCharacterEncoding (CharacterEncoding.mbPtr()));
      GC.KeepAlive(CharacterEncoding);
   }
   }
}
