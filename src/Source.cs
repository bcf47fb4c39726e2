/*
 * Wraps a native source object and turns its native callbacks into managed .NET events. The
 * constructor with no arguments creates the native object and installs three static callbacks the
 * first time. It then gives the instance a numeric id, stores it in a static table and registers
 * that id as a listener. When native code calls back with an id, the static On methods look up the
 * instance, wrap the input and output pointers, and raise the matching event. CleanUp, reached
 * from Dispose or the finalizer, removes the listener and releases the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.ComponentModel;
namespace talmeTor.Iguana.Plugin
{
    public class Source:Component
    {
   /// <summary>
   /// Set to zero once CleanUp has run; CleanUp checks it, so Dispose followed by the finalizer
   /// releases the handle only once.
   /// </summary>
   private IntPtr SourceHandle;
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceCreate (out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceAddRef (IntPtr SourceHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceRelease (IntPtr SourceHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceAddListener (IntPtr SourceHandle, IntPtr pListener);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceRemoveListener (IntPtr SourceHandle, IntPtr pListener);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceGetDisconnectReason (IntPtr SourceHandle, out IntPtr ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceGetConnectTimeout (IntPtr SourceHandle, out int ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceSetConnectTimeout (IntPtr SourceHandle, int Value);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceEnableDebugLogging (IntPtr SourceHandle, IntPtr MbFileName);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceConnect (IntPtr SourceHandle, IntPtr MbHostName, int PortNumber, IntPtr MbChannelName);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceDisconnect (IntPtr SourceHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceWaitForDisconnect (IntPtr SourceHandle);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceWaitForDisconnectWithTimeout (IntPtr SourceHandle, int TimeoutInMilliseconds, [MarshalAsAttribute(UnmanagedType.I1)] out bool ReturnValue);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceSetMessageRequestedCallback(MessageRequestedCallback Callback);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceSetMessageRequestCompletedCallback(MessageRequestCompletedCallback Callback);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCsourceSetDisconnectedCallback(DisconnectedCallback Callback);
   [DllImport("IGC", CallingConvention = CallingConvention.StdCall)]
   private static extern IntPtr IGCcharacterEncodingSetCharacterEncoding (IntPtr MbCharacterEncoding);

   private System.ComponentModel.Container components = null;

   /// <summary>
   /// Maps each listener id to its Source so the static callbacks can find the instance; each entry
   /// holds a reference to its Source until CleanUp removes it.
   /// </summary>
   static private Hashtable EventTable;
   private IntPtr EventId;
   /// <summary>
   /// Ids start at 1 and rise by one per registered instance, so zero never names a listener and
   /// can mark an instance without one.
   /// </summary>
   static private int NextEventId=1;

   static private bool CallbacksSetup=false;
   /// <summary>
   /// The callback delegates are kept in static fields because native code holds only a function
   /// pointer. Without a managed reference, the garbage collector could collect a delegate and a
   /// later callback would fail.
   /// </summary>
   static private MessageRequestedCallback MessageRequestedCallbackInstance;
   private MessageRequestedEvent MessageRequestedHandlers;
   static private MessageRequestCompletedCallback MessageRequestCompletedCallbackInstance;
   private MessageRequestCompletedEvent MessageRequestCompletedHandlers;
   static private DisconnectedCallback DisconnectedCallbackInstance;
   private DisconnectedEvent DisconnectedHandlers;

   public delegate void MessageRequestedEvent (object sender, EventArgs Args, SourceMessageRequestedEventInputs Inputs, SourceMessageRequestedEventOutputs Outputs);
   public delegate void MessageRequestCompletedEvent (object sender, EventArgs Args, SourceMessageRequestCompletedEventInputs Inputs, SourceMessageRequestCompletedEventOutputs Outputs);
   public delegate void DisconnectedEvent (object sender, EventArgs Args);

   /// <summary>
   /// EventId is the value given to AddListener; Inputs and Outputs are native handles that the
   /// event wrapper classes take in their IntPtr constructors.
   /// </summary>
   private delegate void MessageRequestedCallback (IntPtr EventId, IntPtr Inputs, IntPtr Outputs);
   private delegate void MessageRequestCompletedCallback (IntPtr EventId, IntPtr Inputs, IntPtr Outputs);
   private delegate void DisconnectedCallback (IntPtr EventId);

   public Source() 
   {
      IntPtr Result;
      CheckResult (IGCsourceCreate ( out Result));
      SourceHandle=Result;
      CheckResult (IGCsourceAddRef (SourceHandle));

      // Must come before the table insert below, because SetupCallbacks creates EventTable on
      // first use.
      SetupCallbacks();

      // For example, the first Source gets id 1 and the next gets 2. The id goes into the table
      // before AddListener, so a callback for it can already be resolved.
      EventId=(IntPtr)NextEventId++;
      EventTable.Add(EventId, this);
      CheckResult(IGCsourceAddListener(SourceHandle, EventId));
   }

   public Source (IntPtr Handle) 
   {
      // Takes no id and installs no callbacks, so events are never raised on this instance; it
      // only adds a reference to the handle.
      SourceHandle=Handle;
      CheckResult (IGCsourceAddRef (SourceHandle));
   }

   private void CleanUp()
   {
      // Removes the listener before releasing, so no callback arrives for an id no longer in the
      // table. An instance made from a handle (EventId zero) registered none and only releases.
      if (SourceHandle!=IntPtr.Zero)
      {
         if (EventId!=IntPtr.Zero)
         {
            CheckResult (IGCsourceRemoveListener (SourceHandle, EventId));
            EventTable.Remove(EventId);
         }
         CheckResult (IGCsourceRelease (SourceHandle));
         SourceHandle=IntPtr.Zero;
      }
   }

   ~Source()
   {
      CleanUp();
   }

   public IntPtr handle()
   {
      return SourceHandle;
   }
   static private void CheckResult (IntPtr Result)
   {
      // Zero means success; any other value is handed to ThrowPluginException, which always
      // throws.
      if (Result!=IntPtr.Zero)
      {
         PluginException.ThrowPluginException (Result);
      }
   }

   static Source()
   {
      // Type initialization fails on runtimes above 4.0, such as 4.5; otherwise UTF-8 is set as
      // the native encoding.
      int net_version_major = System.Environment.Version.Major;
      int net_version_minor = System.Environment.Version.Minor;

      if (net_version_major > 4 || (net_version_major == 4 && net_version_minor > 0))
      {
         throw new PluginException("The .NET runtime version " + System.Environment.Version + " is not supported. Please contact talmeTor for an updated version.");
      }

      MultiByteString CharacterEncoding=new MultiByteString("UTF-8");
      CheckResult (IGCcharacterEncodingSetCharacterEncoding (CharacterEncoding.mbPtr()));
      GC.KeepAlive(CharacterEncoding);
   }

   private void SetupCallbacks()
   {
      // Only the first Source built with no arguments creates the table and installs the three
      // callbacks; later ones skip this block.
      if (!CallbacksSetup)
      {
         EventTable=new Hashtable();

         MessageRequestedCallbackInstance = new MessageRequestedCallback(OnMessageRequested);
         CheckResult(IGCsourceSetMessageRequestedCallback(MessageRequestedCallbackInstance));

         MessageRequestCompletedCallbackInstance = new MessageRequestCompletedCallback(OnMessageRequestCompleted);
         CheckResult(IGCsourceSetMessageRequestCompletedCallback(MessageRequestCompletedCallbackInstance));

         DisconnectedCallbackInstance = new DisconnectedCallback(OnDisconnected);
         CheckResult(IGCsourceSetDisconnectedCallback(DisconnectedCallbackInstance));
         CallbacksSetup = true;
      }
      GC.KeepAlive(this);
   }

   public void EnableDebugLogging (string FileName)
   {
      // A null FileName becomes an empty string; KeepAlive holds the buffer until the native call
      // has returned.
      MultiByteString mbFileName=new MultiByteString(FileName);
      CheckResult (IGCsourceEnableDebugLogging (SourceHandle, mbFileName.mbPtr()));
      GC.KeepAlive(mbFileName);

      GC.KeepAlive(this);
   }
   public void Connect (string HostName, int PortNumber, string ChannelName)
   {
      // Both names become UTF-8 buffers, with null turned into an empty string; the KeepAlive
      // calls after the call stop their finalizers from freeing them while native code reads them.
      MultiByteString mbHostName=new MultiByteString(HostName);
      MultiByteString mbChannelName=new MultiByteString(ChannelName);
      CheckResult (IGCsourceConnect (SourceHandle, mbHostName.mbPtr(), PortNumber, mbChannelName.mbPtr()));
      GC.KeepAlive(mbHostName);
      GC.KeepAlive(mbChannelName);

      GC.KeepAlive(this);
   }
   public void Disconnect ()
   {
      CheckResult (IGCsourceDisconnect (SourceHandle));

      GC.KeepAlive(this);
   }
   public void WaitForDisconnect ()
   {
      CheckResult (IGCsourceWaitForDisconnect (SourceHandle));

      GC.KeepAlive(this);
   }
   public bool WaitForDisconnectWithTimeout (int TimeoutInMilliseconds)
   {
      bool Result;
      // The native flag is returned as given; a non-zero result throws instead.
      CheckResult (IGCsourceWaitForDisconnectWithTimeout (SourceHandle, TimeoutInMilliseconds, out Result));

      GC.KeepAlive(this);
      return Result;
   }
   public DisconnectReason DisconnectReason
   {
      get
      {
         IntPtr Result;
         CheckResult (IGCsourceGetDisconnectReason (SourceHandle, out Result));

         GC.KeepAlive(this);
         // Each read wraps the returned pointer in a new DisconnectReason.
         return new DisconnectReason(Result);
      }
   }
   public int ConnectTimeout
   {
      get
      {
         int Result;
         CheckResult (IGCsourceGetConnectTimeout (SourceHandle, out Result));

         GC.KeepAlive(this);
         return Result;
      }
      set
      {
         CheckResult (IGCsourceSetConnectTimeout (SourceHandle, value));
         GC.KeepAlive(this);
      }
   }
   private void DoMessageRequestedEvent (SourceMessageRequestedEventInputs Inputs, SourceMessageRequestedEventOutputs Outputs)
   {
      // With no handlers attached nothing is raised, but the caller has already built the Inputs
      // and Outputs wrappers.
      if (MessageRequestedHandlers != null)
      {
         MessageRequestedHandlers (this, new EventArgs(), Inputs, Outputs);
      }
      GC.KeepAlive(this);
   }
   public event MessageRequestedEvent MessageRequested
   {
      // Synchronized locks the instance, so concurrent add and remove calls on the same Source do
      // not lose a handler while combining.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
         MessageRequestedHandlers += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
         MessageRequestedHandlers -= value;
      }
   }
   private static void OnMessageRequested (IntPtr EventId, IntPtr Inputs, IntPtr Outputs)
   {
      // The table key is an IntPtr, which compares by value, so the id coming from native code
      // finds the entry added in the constructor.
      Source Instance=(Source)EventTable[EventId];
      // New wrappers are built for each callback, and each adds its own reference to the native
      // handle.
      Instance.DoMessageRequestedEvent (new SourceMessageRequestedEventInputs(Inputs), new SourceMessageRequestedEventOutputs(Outputs));
   }
   private void DoMessageRequestCompletedEvent (SourceMessageRequestCompletedEventInputs Inputs, SourceMessageRequestCompletedEventOutputs Outputs)
   {
      if (MessageRequestCompletedHandlers != null)
      {
         MessageRequestCompletedHandlers (this, new EventArgs(), Inputs, Outputs);
      }
      GC.KeepAlive(this);
   }
   public event MessageRequestCompletedEvent MessageRequestCompleted
   {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
         MessageRequestCompletedHandlers += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
         MessageRequestCompletedHandlers -= value;
      }
   }
   private static void OnMessageRequestCompleted (IntPtr EventId, IntPtr Inputs, IntPtr Outputs)
   {
      // Same lookup by id as OnMessageRequested, but with the completed-event wrappers.
      Source Instance=(Source)EventTable[EventId];
      Instance.DoMessageRequestCompletedEvent (new SourceMessageRequestCompletedEventInputs(Inputs), new SourceMessageRequestCompletedEventOutputs(Outputs));
   }
   private void DoDisconnectedEvent ()
   {
      if (DisconnectedHandlers != null)
      {
         DisconnectedHandlers (this, new EventArgs());
      }
      GC.KeepAlive(this);
   }
   public event DisconnectedEvent Disconnected
   {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
         DisconnectedHandlers += value;
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
         DisconnectedHandlers -= value;
      }
   }
   private static void OnDisconnected (IntPtr EventId)
   {
      // Only the id arrives here; no input or output handles are wrapped for this event.
      Source Instance=(Source)EventTable[EventId];
      Instance.DoDisconnectedEvent ();
   }

      protected override void Dispose( bool disposing )
      {
        // Runs whether disposing is true or false, so the listener and handle are released on both
        // paths; the zero checks inside make a repeat call harmless.
        CleanUp();
        
         if( disposing )
         {
            if(components != null)
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }
    }
}
