/*
 * Turns a non-zero native error handle into a thrown PluginException that carries the native
 * description. The wrappers' CheckResult methods send every failing call here.
 */
using System;
using System.Runtime.InteropServices;

namespace talmeTor.Iguana.Plugin
{
 
   public class PluginException:ApplicationException
   {
      [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr IGCexceptionAddRef(IntPtr Handle);

      [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr IGCexceptionRelease(IntPtr Handle);
      [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
      private static extern IntPtr IGCexceptionGetDescription(IntPtr Handle, out IntPtr ppDescription);

      /// <summary>
      /// Always throws: with the native description when all three steps succeed, or with a fixed
      /// message if AddRef, GetDescription or Release fails.
      /// </summary>
      static public void ThrowPluginException (IntPtr ResultHandle)
      {
        {
          IntPtr Result=IGCexceptionAddRef(ResultHandle);
          if (Result!=IntPtr.Zero)
          {
             throw new PluginException ("Unknown exception - internal exception processing error in IGCexceptionAddRef.");
          }
        }
        IntPtr DescriptionHandle=IntPtr.Zero;
        {
          IntPtr Result=IGCexceptionGetDescription(ResultHandle, out DescriptionHandle);
          if (Result!=IntPtr.Zero)
          {
             // Gives back the AddRef taken above before throwing, so that step is also undone on
             // this path.
             IGCexceptionRelease(ResultHandle);
             throw new PluginException ("Unknown exception - internal exception processing error in IGCexceptionGetDescription.");
          }
        }

        // Copied into a managed string before Release, so the text no longer depends on the native
        // buffer.
        string Description=MultiByteString.getUniString(DescriptionHandle);

        {
          IntPtr Result=IGCexceptionRelease(ResultHandle);
          if (Result!=IntPtr.Zero)
          {
             throw new PluginException ("Unknown exception - internal exception processing error in IGCexceptionRelease.");
          }
        }
        throw new PluginException(Description);
      }
      public PluginException(string Message) : base(Message) {}
      ~PluginException(){}
   }
}
