/*
 * Holds a NUL-terminated UTF-8 copy of a string in unmanaged memory for native calls, and decodes
 * such buffers back into strings. free() releases the buffer, and the finalizer calls it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace talmeTor.Iguana.Plugin
{
 
   public class MultiByteString
   {
      private IntPtr pMb;
      public MultiByteString()
      {
         pMb=IntPtr.Zero;
      }
      public MultiByteString( string Input)
      {
        pMb=IntPtr.Zero;
        setStringUni(Input);
      }
      ~MultiByteString ()
      {
         free();
      }
      public void setStringUni ( string Input )
      {
        // Null is stored as an empty string. For example, "é" encodes to 2 bytes, so 3 are
        // allocated with the terminator.
        byte[] text = Encoding.UTF8.GetBytes(Input==null?"":Input);
        IntPtr temp = Marshal.AllocHGlobal((text.Length + 1) * Marshal.SizeOf(typeof(byte)));
        Marshal.Copy(text, 0, temp, text.Length);
        Marshal.WriteByte(temp, text.Length, 0);

        // The old buffer is freed only after the new one is filled, so a failed allocation leaves
        // the old text in place.
        free(); 
        pMb=temp;
      }
      static public string getUniString(IntPtr pMb)
      {
        if(pMb == IntPtr.Zero)
          return null;

        // Counts bytes up to the first zero; anything after an embedded zero byte is not read, and
        // the source buffer is not freed.
        int i = 0; while (Marshal.ReadByte(pMb, i * Marshal.SizeOf(typeof(byte))) != 0) 
        {
           i++;
        }

        byte[] temp = new byte[i];
        Marshal.Copy(pMb, temp, 0, i);
        return Encoding.UTF8.GetString(temp);
      }
      public IntPtr mbPtr()
      {
        return pMb;
      }
      public void free()
      {
        if(pMb!=IntPtr.Zero)
        {
          Marshal.FreeHGlobal(pMb);
          pMb=IntPtr.Zero;
        }
      }
   }
}
