/*
 * Wraps a native message-received inputs object through a counted handle. Destination's callbacks
 * build it from a handle passed by native code. The parameterless constructor instead creates a
 * new native object. Message and MessageLogId each fetch a multibyte string from the native object
 * and convert it with MultiByteString.getUniString. The reference is released only from the
 * finalizer, through CleanUp.
 */
using System;
using System.Runtime.InteropServices;
namespace talmeTor.Iguana.Plugin
{
	/// <summary>
	/// Summary description for DestinationMessageReceivedEventInputs.
	/// </summary>
	public class DestinationMessageReceivedEventInputs
	{
		/// <summary>
		/// Native handle with one reference owned by this instance; set to zero once released.
		/// </summary>
		private System.IntPtr DestinationMessageReceivedEventInputsHandle;

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationMessageReceivedEventInputsCreate( out System.IntPtr ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationMessageReceivedEventInputsAddRef( System.IntPtr DestinationMessageReceivedEventInputsHandle );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationMessageReceivedEventInputsRelease( System.IntPtr DestinationMessageReceivedEventInputsHandle );
			
		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationMessageReceivedEventInputsGetMessage( System.IntPtr DestinationMessageReceivedEventInputsHandle, out System.IntPtr ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationMessageReceivedEventInputsGetMessageLogId( System.IntPtr DestinationMessageReceivedEventInputsHandle, out System.IntPtr ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCcharacterEncodingSetCharacterEncoding( System.IntPtr MbCharacterEncoding );

		/// <summary>
		/// Performs the same runtime version check and UTF-8 encoding setup as Destination's static
		/// constructor. Whichever class loads first applies them.
		/// </summary>
		static DestinationMessageReceivedEventInputs()
		{
			// Check the .NET runtime version.
			// This plugin does not support runtime versions newer than 4.0.
			int VersionMajor = Environment.Version.Major;
			int VersionMinor = Environment.Version.Minor;
			if ( VersionMajor > 4 || ( VersionMajor == 4 && VersionMinor > 0 ) )
			{
				throw new PluginException( "The .NET runtime version " + Environment.Version.ToString() + " is not supported. Please contact talmeTor for an updated version." );
			}

			MultiByteString MbCharacterEncoding = new MultiByteString( "UTF-8" );
			CheckResult( IGCcharacterEncodingSetCharacterEncoding( MbCharacterEncoding.mbPtr() ) );
			// Keeps the string object alive until the native call has returned with its pointer.
			System.GC.KeepAlive( MbCharacterEncoding );
		}

		/// <summary>
		/// Creates a new native inputs object and takes this instance's own reference, which
		/// CleanUp later releases.
		/// </summary>
		public DestinationMessageReceivedEventInputs()
		{
			System.IntPtr ReturnValue;
			CheckResult( IGCdestinationMessageReceivedEventInputsCreate( out ReturnValue ) );
			this.DestinationMessageReceivedEventInputsHandle = ReturnValue;
			CheckResult( IGCdestinationMessageReceivedEventInputsAddRef( this.DestinationMessageReceivedEventInputsHandle ) );
		}

		/// <summary>
		/// Adds a reference to a handle owned elsewhere, so the native object outlives the callback
		/// that supplied it.
		/// </summary>
		public DestinationMessageReceivedEventInputs( System.IntPtr Handle )
		{
			this.DestinationMessageReceivedEventInputsHandle = Handle;
			CheckResult( IGCdestinationMessageReceivedEventInputsAddRef( this.DestinationMessageReceivedEventInputsHandle ) );
		}

		/// <summary>
		/// Releases the reference once and zeroes the handle, so a repeated call does nothing.
		/// </summary>
		private void CleanUp()
		{
			if ( this.DestinationMessageReceivedEventInputsHandle != System.IntPtr.Zero )
			{
				CheckResult( IGCdestinationMessageReceivedEventInputsRelease( this.DestinationMessageReceivedEventInputsHandle ) );
				this.DestinationMessageReceivedEventInputsHandle = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// The only caller of CleanUp, since the class has no Dispose.
		/// </summary>
		~DestinationMessageReceivedEventInputs()
		{
			this.CleanUp();
		}

		public System.IntPtr handle()
		{
			return this.DestinationMessageReceivedEventInputsHandle;
		}

		private static void CheckResult( System.IntPtr Result )
		{
			if ( Result != System.IntPtr.Zero )
			{
				PluginException.ThrowPluginException( Result );
			}
		}

		/// <summary>
		/// Each read calls native code again and converts the result into a new managed string.
		/// </summary>
		public System.String Message
		{
			get
			{
				System.IntPtr MbReturnValue;
				CheckResult( IGCdestinationMessageReceivedEventInputsGetMessage( this.DestinationMessageReceivedEventInputsHandle, out MbReturnValue ) );

				System.String ReturnValue = MultiByteString.getUniString( MbReturnValue );

				// Keeps the instance alive so the finalizer cannot release the handle before the
				// native read finishes.
				System.GC.KeepAlive( this );
				return ReturnValue;
			}
		}

		/// <summary>
		/// Read the same way as Message, from the log-id accessor.
		/// </summary>
		public System.String MessageLogId
		{
			get
			{
				System.IntPtr MbReturnValue;
				CheckResult( IGCdestinationMessageReceivedEventInputsGetMessageLogId( this.DestinationMessageReceivedEventInputsHandle, out MbReturnValue ) );

				System.String ReturnValue = MultiByteString.getUniString( MbReturnValue );

				System.GC.KeepAlive( this );
				return ReturnValue;
			}
		}
	}
}
