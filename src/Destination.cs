/*
 * Wraps a native IGC destination object in a managed Component and routes its callbacks to .NET
 * events. The public constructor creates the native object and takes its own reference. It then
 * gives the instance an integer id, stores it in a static table under that id, and registers that
 * id with the native side as a listener. Native code calls one of three static handlers with the
 * id. The handler looks up the instance and raises the matching event, wrapping the native input
 * and output handles. Every native call returns zero on success, and CheckResult turns any other
 * value into a PluginException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.ComponentModel;
namespace talmeTor.Iguana.Plugin
{
	/// <summary>
	/// Summary description for Destination.
	/// </summary>
	public class Destination : System.ComponentModel.Component
	{
		/// <summary>
		/// Native handle owned by this instance; set to zero once released, so CleanUp releases it
		/// at most once.
		/// </summary>
		private System.IntPtr DestinationHandle;
		/// <summary>
		/// Maps each listener id to its Destination and is created by the first SetupCallbacks
		/// call. Because the table holds the instance, it stays reachable until CleanUp removes its
		/// entry.
		/// </summary>
		private static Hashtable EventTable;
		/// <summary>
		/// Zero for instances built from an existing handle; CleanUp uses that to skip listener
		/// removal.
		/// </summary>
		private System.IntPtr EventId;
		/// <summary>
		/// Starts at 1 in the static constructor, so no registered id is zero, which CleanUp treats
		/// as unregistered.
		/// </summary>
		private static int NextEventId;

		/// <summary>
		/// Each native function returns zero on success or an error value, which callers pass to
		/// CheckResult.
		/// </summary>
		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationCreate( out System.IntPtr ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationAddRef( System.IntPtr DestinationHandle );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationRelease( System.IntPtr DestinationHandle );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationAddListener( System.IntPtr DestinationHandle, System.IntPtr pListener );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationRemoveListener( System.IntPtr DestinationHandle, System.IntPtr pListener );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationGetDisconnectReason( System.IntPtr DestinationHandle, out System.IntPtr ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationGetConnectTimeout( System.IntPtr DestinationHandle, out System.Int32 ReturnValue );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationSetConnectTimeout( System.IntPtr DestinationHandle, System.Int32 Value );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationEnableDebugLogging( System.IntPtr DestinationHandle, System.IntPtr MbFileName );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationConnect( System.IntPtr DestinationHandle, System.IntPtr MbHostName, System.Int32 PortNumber, System.IntPtr MbChannelName );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationDisconnect( System.IntPtr DestinationHandle );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationWaitForDisconnect( System.IntPtr DestinationHandle );

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationWaitForDisconnectWithTimeout( System.IntPtr DestinationHandle, System.Int32 TimeoutInMilliseconds, [MarshalAs(UnmanagedType.I1)] out System.Boolean ReturnValue );

		/// <summary>
		/// Set only after all three callbacks register, so native registration happens once per
		/// process.
		/// </summary>
		private static bool CallbacksSetup = false;
		/// <summary>
		/// Held in a static field so the delegate is not collected while native code keeps its
		/// function pointer.
		/// </summary>
		private static MessageReceivedCallback MessageReceivedCallbackInstance;

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationSetMessageReceivedCallback( MessageReceivedCallback Callback );

		private MessageReceivedEvent MessageReceivedEventDelegate;

		public event MessageReceivedEvent MessageReceived
		{
			// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
			// calls do not lose handlers.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				MessageReceivedEventDelegate += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				MessageReceivedEventDelegate -= value;
			}
		}

		private static ResubmissionPreviewMessageReceivedCallback ResubmissionPreviewMessageReceivedCallbackInstance;

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationSetResubmissionPreviewMessageReceivedCallback( ResubmissionPreviewMessageReceivedCallback Callback );

		private ResubmissionPreviewMessageReceivedEvent ResubmissionPreviewMessageReceivedEventDelegate;

		public event ResubmissionPreviewMessageReceivedEvent ResubmissionPreviewMessageReceived
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				ResubmissionPreviewMessageReceivedEventDelegate += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				ResubmissionPreviewMessageReceivedEventDelegate -= value;
			}
		}

		private static DisconnectedCallback DisconnectedCallbackInstance;

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCdestinationSetDisconnectedCallback( DisconnectedCallback Callback );

		private DisconnectedEvent DisconnectedEventDelegate;

		public event DisconnectedEvent Disconnected
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add
			{
				DisconnectedEventDelegate += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove
			{
				DisconnectedEventDelegate -= value;
			}
		}

		[DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
		static extern System.IntPtr
			IGCcharacterEncodingSetCharacterEncoding( System.IntPtr MbCharacterEncoding );

		/// <summary>
		/// Runs once before first use of the class. It rejects runtimes newer than 4.0: 5.0 fails
		/// on the major check, 4.1 fails on the minor check, and 4.0 passes. It then sets the
		/// native character encoding to UTF-8.
		/// </summary>
		static Destination()
		{
			NextEventId = 1;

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
		/// Stays null unless assigned elsewhere; Dispose only disposes it when set.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The order matters. The handle must exist before the listener is added, and the table
		/// entry is added before the native listener, so a callback arriving at once can find this
		/// instance.
		/// </summary>
		public Destination()
		{
			System.IntPtr ReturnValue;
			CheckResult( IGCdestinationCreate( out ReturnValue ) );
			this.DestinationHandle = ReturnValue;
			CheckResult( IGCdestinationAddRef( this.DestinationHandle ) );

			SetupCallbacks();

			// The first instance gets id 1 and the next gets 2, because the counter is read and
			// then incremented.
			this.EventId = (System.IntPtr)NextEventId++;
			EventTable.Add( this.EventId, this );
			CheckResult( IGCdestinationAddListener( this.DestinationHandle, this.EventId ) );
		}

		/// <summary>
		/// Wraps a handle that already exists and adds one reference. It registers no listener or
		/// table entry, so its events are never raised.
		/// </summary>
		public Destination( System.IntPtr Handle )
		{
			this.DestinationHandle = Handle;
			CheckResult( IGCdestinationAddRef( this.DestinationHandle ) );
		}

		/// <summary>
		/// Removes the listener before dropping the table entry and releasing the handle, so no
		/// callback is delivered for an id that no longer resolves. An instance made from an
		/// existing handle registered neither, so it only releases.
		/// </summary>
		private void CleanUp()
		{
			// Makes CleanUp safe to call twice, from Dispose and then the finalizer.
			if ( this.DestinationHandle != System.IntPtr.Zero )
			{
				if ( this.EventId != System.IntPtr.Zero )
				{
					// The listener is removed before the table entry, so a callback cannot arrive
					// for an id the table no longer holds.
					CheckResult( IGCdestinationRemoveListener( this.DestinationHandle, this.EventId ) );
					EventTable.Remove( this.EventId );
				}
				CheckResult( IGCdestinationRelease( this.DestinationHandle ) );
				this.DestinationHandle = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// Releases the native reference if Dispose was never called.
		/// </summary>
		~Destination()
		{
			this.CleanUp();
		}

		/// <summary>
		/// Returns zero after CleanUp has run.
		/// </summary>
		public System.IntPtr handle()
		{
			return this.DestinationHandle;
		}

		/// <summary>
		/// Zero means success; any other value is handed to PluginException to build and throw the
		/// error.
		/// </summary>
		private static void CheckResult( System.IntPtr Result )
		{
			if ( Result != System.IntPtr.Zero )
			{
				PluginException.ThrowPluginException( Result );
			}
		}

		/// <summary>
		/// The first call creates the table and registers the three static handlers. Because the
		/// flag is set last, a failed registration leaves it false, and the next constructor
		/// retries with a fresh table.
		/// </summary>
		private void SetupCallbacks()
		{
			if ( !CallbacksSetup )
			{
				EventTable = new Hashtable();
				MessageReceivedCallbackInstance = new MessageReceivedCallback( OnMessageReceived );
				CheckResult( IGCdestinationSetMessageReceivedCallback( MessageReceivedCallbackInstance ) );
				ResubmissionPreviewMessageReceivedCallbackInstance = new ResubmissionPreviewMessageReceivedCallback( OnResubmissionPreviewMessageReceived );
				CheckResult( IGCdestinationSetResubmissionPreviewMessageReceivedCallback( ResubmissionPreviewMessageReceivedCallbackInstance ) );
				DisconnectedCallbackInstance = new DisconnectedCallback( OnDisconnected );
				CheckResult( IGCdestinationSetDisconnectedCallback( DisconnectedCallbackInstance ) );
				CallbacksSetup = true;
			}
			// Keeps this instance alive until the method ends.
			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Converts the file name to a multibyte string for the native call and keeps it alive
		/// until the call returns.
		/// </summary>
		public void EnableDebugLogging( System.String FileName )
		{
			MultiByteString MbFileName = new MultiByteString( FileName );

			CheckResult( IGCdestinationEnableDebugLogging( this.DestinationHandle, MbFileName.mbPtr() ) );
			System.GC.KeepAlive( MbFileName );

			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Converts both strings to multibyte form; the port passes through unchanged. Each string
		/// is kept alive until the native connect call returns.
		/// </summary>
		public void Connect( System.String HostName, System.Int32 PortNumber, System.String ChannelName )
		{
			MultiByteString MbHostName = new MultiByteString( HostName );
			MultiByteString MbChannelName = new MultiByteString( ChannelName );

			CheckResult( IGCdestinationConnect( this.DestinationHandle, MbHostName.mbPtr(), PortNumber, MbChannelName.mbPtr() ) );
			System.GC.KeepAlive( MbHostName );
			System.GC.KeepAlive( MbChannelName );

			// Keeps the instance alive so the finalizer cannot release the handle during the
			// native call.
			System.GC.KeepAlive( this );
		}

		public void Disconnect()
		{
			CheckResult( IGCdestinationDisconnect( this.DestinationHandle ) );

			System.GC.KeepAlive( this );
		}

		public void WaitForDisconnect()
		{
			CheckResult( IGCdestinationWaitForDisconnect( this.DestinationHandle ) );

			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Returns the native result, marshalled as one byte; the timeout is passed through
		/// unchanged.
		/// </summary>
		public System.Boolean WaitForDisconnectWithTimeout( System.Int32 TimeoutInMilliseconds )
		{
			System.Boolean ReturnValue;
			CheckResult( IGCdestinationWaitForDisconnectWithTimeout( this.DestinationHandle, TimeoutInMilliseconds, out ReturnValue ) );

			System.GC.KeepAlive( this );
			return ReturnValue;
		}

		/// <summary>
		/// Each read asks the native object again and wraps the returned handle in a new
		/// DisconnectReason.
		/// </summary>
		public DisconnectReason DisconnectReason
		{
			get
			{
				System.IntPtr ReturnValue;
				CheckResult( IGCdestinationGetDisconnectReason( this.DestinationHandle, out ReturnValue ) );

				System.GC.KeepAlive( this );
				return new DisconnectReason( ReturnValue );
			}
		}

		/// <summary>
		/// Reads and writes go straight to the native object, with no value cached here.
		/// </summary>
		public System.Int32 ConnectTimeout
		{
			get
			{
				System.Int32 ReturnValue;
				CheckResult( IGCdestinationGetConnectTimeout( this.DestinationHandle, out ReturnValue ) );

				System.GC.KeepAlive( this );
				return ReturnValue;
			}
			set
			{
				CheckResult( IGCdestinationSetConnectTimeout( this.DestinationHandle, value ) );

				System.GC.KeepAlive( this );
			}
		}

		/// <summary>
		/// Raises MessageReceived with this instance as sender and an empty EventArgs; nothing is
		/// raised with no subscribers.
		/// </summary>
		private void DoMessageReceivedEvent( DestinationMessageReceivedEventInputs Inputs, DestinationMessageReceivedEventOutputs Outputs )
		{
			if ( this.MessageReceivedEventDelegate != null )
			{
				this.MessageReceivedEventDelegate( this, new System.EventArgs(), Inputs, Outputs );
			}
			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Called by native code with the listener id. It resolves the id through the table and
		/// wraps each raw handle, which adds a reference, before raising the event.
		/// </summary>
		private static void OnMessageReceived( System.IntPtr EventId, System.IntPtr Inputs, System.IntPtr Outputs )
		{
			Destination EventObject = (Destination)EventTable[EventId];
			EventObject.DoMessageReceivedEvent( new DestinationMessageReceivedEventInputs( Inputs ), new DestinationMessageReceivedEventOutputs( Outputs ) );
		}

		public delegate void MessageReceivedEvent( object sender, EventArgs Args, DestinationMessageReceivedEventInputs Inputs, DestinationMessageReceivedEventOutputs Outputs );

		private void DoResubmissionPreviewMessageReceivedEvent( DestinationMessageReceivedEventInputs Inputs, DestinationMessageReceivedEventOutputs Outputs )
		{
			if ( this.ResubmissionPreviewMessageReceivedEventDelegate != null )
			{
				this.ResubmissionPreviewMessageReceivedEventDelegate( this, new System.EventArgs(), Inputs, Outputs );
			}
			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Same lookup and wrapping as OnMessageReceived, but it raises the resubmission preview
		/// event.
		/// </summary>
		private static void OnResubmissionPreviewMessageReceived( System.IntPtr EventId, System.IntPtr Inputs, System.IntPtr Outputs )
		{
			Destination EventObject = (Destination)EventTable[EventId];
			EventObject.DoResubmissionPreviewMessageReceivedEvent( new DestinationMessageReceivedEventInputs( Inputs ), new DestinationMessageReceivedEventOutputs( Outputs ) );
		}

		public delegate void ResubmissionPreviewMessageReceivedEvent( object sender, EventArgs Args, DestinationMessageReceivedEventInputs Inputs, DestinationMessageReceivedEventOutputs Outputs );

		private void DoDisconnectedEvent()
		{
			if ( this.DisconnectedEventDelegate != null )
			{
				this.DisconnectedEventDelegate( this, new System.EventArgs() );
			}
			System.GC.KeepAlive( this );
		}

		/// <summary>
		/// Resolves the listener id and raises Disconnected on that instance.
		/// </summary>
		private static void OnDisconnected( System.IntPtr EventId )
		{
			Destination EventObject = (Destination)EventTable[EventId];
			EventObject.DoDisconnectedEvent();
		}

		public delegate void DisconnectedEvent( object sender, EventArgs Args );

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			this.CleanUp();

			if ( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Must match the signature native code calls: listener id, input handle, output handle.
		/// </summary>
		private delegate void MessageReceivedCallback( System.IntPtr EventId, System.IntPtr Inputs, System.IntPtr Outputs );

		private delegate void ResubmissionPreviewMessageReceivedCallback( System.IntPtr EventId, System.IntPtr Inputs, System.IntPtr Outputs );

		private delegate void DisconnectedCallback( System.IntPtr EventId );
	}

}
