/*
 * Checks the connection lifecycle of Source and Destination against a separately started
 * EngineProcess. It covers how a disconnect is attributed to the plugin, to an error or to the
 * engine side, and what Connect throws when it fails. It also covers what the debug log records
 * and how wrappers built from an existing handle in another AppDomain are disposed. Most tests
 * connect, wait with WaitForDisconnectWithTimeout, read DisconnectReason and then dispose, with
 * the using block around EngineProcess bounding the engine's lifetime.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using talmeTor.Iguana.Plugin;
using Xunit;

public class ConnectionTests
{
	[Fact]
	public void DisconnectFromAHandlerEndsInOneDisconnectedEventDueToPlugin()
	{
		using ( var Engine = new EngineProcess( "--source", "S" ) )
		{
			var Source = new Source();
			int Disconnected = 0;
			// The handler reads Stop on every request, and while it is false the handler returns
			// without a message, so the connection stays open.
			bool Stop = false;
			// With no message supplied the engine asks again, until the handler disconnects.
			Source.MessageRequested += ( sender, Args, Inputs, Outputs ) =>
			{
				if ( Stop )
					Source.Disconnect();
			};
			Source.Disconnected += ( sender, Args ) => Disconnected++;
			Source.Connect( "localhost", Engine.Port, "S" );
			// A false result after 300 ms shows that the connection survives repeated requests
			// that go unanswered.
			Assert.False( Source.WaitForDisconnectWithTimeout( 300 ) );
			// From now on the next request calls Disconnect from inside the handler.
			Stop = true;
			Assert.True( Source.WaitForDisconnectWithTimeout( 10000 ) );
			// Exactly one Disconnected event is raised, even though the disconnect started inside
			// an event handler.
			Assert.Equal( 1, Disconnected );
			DisconnectReason Reason = Source.DisconnectReason;
			Assert.True( Reason.DueToPlugin );
			Assert.False( Reason.DueToIguana );
			Assert.False( Reason.DueToError );
			Source.Dispose();
		}
	}

	[Fact]
	public void LostConnectionIsDueToError()
	{
		var Source = new Source();
		// Connect sits inside the using, so the engine is disposed right after connecting and
		// drops the link without either side asking, which is reported as an error.
		using ( var Engine = new EngineProcess( "--source", "S" ) )
			Source.Connect( "localhost", Engine.Port, "S" );
		Assert.True( Source.WaitForDisconnectWithTimeout( 10000 ) );
		DisconnectReason Reason = Source.DisconnectReason;
		Assert.True( Reason.DueToError );
		Assert.False( Reason.DueToIguana || Reason.DueToPlugin );
		Assert.Equal( "The connection to the engine was lost", Reason.Description );
		Source.Dispose();
	}

	[Fact]
	public void ConnectFailuresThrowPluginExceptionsNamingTheCause()
	{
		// Binding to port 0 gets a free port, and stopping the listener leaves it closed, so the
		// later connect is refused rather than left waiting.
		var Listener = new TcpListener( IPAddress.Loopback, 0 );
		Listener.Start();
		int FreePort = ( (IPEndPoint)Listener.LocalEndpoint ).Port;
		Listener.Stop();
		var Destination = new Destination();
		Destination.ConnectTimeout = 2000;
		Assert.Contains( "Connection refused", Assert.Throws<PluginException>( () => Destination.Connect( "localhost", FreePort, "D" ) ).Message );
		// With a running engine the connect reaches it, and the failure instead names the unknown
		// channel.
		using ( var Engine = new EngineProcess( "--source", "S" ) )
			Assert.Contains( "Unknown destination channel 'Nowhere'", Assert.Throws<PluginException>( () => Destination.Connect( "localhost", Engine.Port, "Nowhere" ) ).Message );
		Destination.Dispose();
	}

	[Fact]
	public void DebugLogHoldsTheFramesSentAndReceived()
	{
		// The log is read only after the using block, once the destination has been disposed and
		// the engine stopped.
		string LogFile = Path.GetTempFileName();
		using ( var Engine = new EngineProcess( "--destination", "D=" + EngineProcess.MessageFile() ) )
		{
			var Destination = new Destination();
			Destination.EnableDebugLogging( LogFile );
			Destination.Connect( "localhost", Engine.Port, "D" );
			Assert.True( Destination.WaitForDisconnectWithTimeout( 10000 ) );
			DisconnectReason Reason = Destination.DisconnectReason;
			Assert.True( Reason.DueToIguana );
			Assert.False( Reason.DueToError );
			Assert.Equal( "No more messages for channel 'D'", Reason.Description );
			Destination.Dispose();
		}
		string Log = File.ReadAllText( LogFile );
		// Each frame is logged with its direction, its fields separated by tabs, and a closing
		// newline.
		Assert.Contains( "sent: DESTINATION\tD\n", Log );
		Assert.Contains( "received: OK\n", Log );
		Assert.Contains( "received: STOP\t0\tNo more messages for channel 'D'\n", Log );
	}

	/// <summary>
	/// A fresh domain has made no Destination or Source with events, so its wrappers of an
	/// existing handle are the first of their kind there.
	/// </summary>
	[Fact]
	public void WrappersOfAnExistingHandleDisposeBeforeAnyOtherInstance()
	{
		var Destination = new Destination();
		var Source = new Source();
		// The fresh domain reuses this domain's setup so that it can load the same assemblies.
		AppDomain Fresh = AppDomain.CreateDomain( "Fresh", null, AppDomain.CurrentDomain.SetupInformation );
		Fresh.SetData( "Handles", new[] { Destination.handle(), Source.handle() } );
		// DoCallBack runs the static method inside Fresh, where it reads the handles back from the
		// domain data set just above.
		Fresh.DoCallBack( DisposeWrappersOfHandles );
		AppDomain.Unload( Fresh );
		// The originals are disposed only after the other domain has disposed its wrappers and
		// been unloaded.
		Destination.Dispose();
		Source.Dispose();
	}

	static void DisposeWrappersOfHandles()
	{
		var Handles = (IntPtr[])AppDomain.CurrentDomain.GetData( "Handles" );
		new Destination( Handles[0] ).Dispose();
		new Source( Handles[1] ).Dispose();
	}
}
