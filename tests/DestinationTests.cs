/*
 * Drives a Destination against an engine that feeds channel D from a message file, and checks both
 * what the handler receives and what the engine logs for the flags set on Outputs. Run is the
 * shared helper, also used by LogQueryTests: it wires one handler, connects, waits up to ten
 * seconds for the engine to end the connection and then disposes. Engine.WaitFor matches the lines
 * the engine prints after the handler answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using talmeTor.Iguana.Plugin;
using Xunit;

public class DestinationTests
{
	/// <summary>
	/// Contains a backslash, a carriage return and non-ASCII letters, so that both the round trip
	/// and the engine's log escaping are exercised.
	/// </summary>
	const string Hl7 = "MSH|^~\\&|Süd|Ærø\rPID|1||Müller^Jürgen";

	/// <summary>
	/// Connects a destination to channel D, runs the handler for each message until the engine
	/// ends the connection, and returns the reason.
	/// </summary>
	internal static DisconnectReason Run( EngineProcess Engine, Destination.MessageReceivedEvent Handler )
	{
		var Destination = new Destination();
		Destination.MessageReceived += Handler;
		Destination.Connect( "localhost", Engine.Port, "D" );
		Assert.True( Destination.WaitForDisconnectWithTimeout( 10000 ) );
		DisconnectReason Reason = Destination.DisconnectReason;
		Destination.Dispose();
		return Reason;
	}

	[Fact]
	public void MessagesArriveInOrderAndProcessedOnesAreLoggedAsSuccess()
	{
		using ( var Engine = new EngineProcess( "--destination", "D=" + EngineProcess.MessageFile( Hl7, "second" ) ) )
		{
			var Received = new List<string[]>();
			Run( Engine, ( sender, Args, Inputs, Outputs ) =>
			{
				Received.Add( new[] { Inputs.MessageLogId, Inputs.Message } );
				Outputs.AddWarningLogMessage( "checked " + Inputs.MessageLogId );
				Outputs.MessageProcessedFlag = true;
			} );
			// Messages arrive in the same order as in the file.
			Assert.Equal( new[] { Hl7, "second" }, Received.Select( r => r[1] ) );
			foreach ( string[] Message in Received )
			{
				// The engine log escapes text, so the expected line is escaped the same way:
				// backslashes are doubled first, then each carriage return becomes backslash-r,
				// since the reverse order would double the backslashes just added.
				Assert.Contains( "LOG " + Message[0] + " ", Engine.WaitFor( " D Message: " + Message[1].Replace( "\\", "\\\\" ).Replace( "\r", "\\r" ) ) );
				Engine.WaitFor( " D Warning (ref " + Message[0] + "): checked " + Message[0] );
				Engine.WaitFor( " D Success (ref " + Message[0] + ")" );
			}
		}
	}

	[Fact]
	public void ResendBringsTheSameMessageAndLogIdAgain()
	{
		using ( var Engine = new EngineProcess( "--destination", "D=" + EngineProcess.MessageFile( "again" ) ) )
		{
			var Received = new List<string>();
			Run( Engine, ( sender, Args, Inputs, Outputs ) =>
			{
				Received.Add( Inputs.MessageLogId + " " + Inputs.Message );
				// The first call asks for a resend after 50 ms without marking the message
				// processed, and the second call marks it processed, so exactly two deliveries
				// occur, both carrying log id 1.
				Outputs.ResendMessageFlag = Received.Count == 1;
				Outputs.ResendMessageDelay = 50;
				Outputs.MessageProcessedFlag = Received.Count == 2;
			} );
			Assert.Equal( new[] { "1 again", "1 again" }, Received );
		}
	}

	[Fact]
	public void StopChannelErrorEndsTheConnectionWithTheReason()
	{
		using ( var Engine = new EngineProcess( "--destination", "D=" + EngineProcess.MessageFile( "bad", "never sent" ) ) )
		{
			int Calls = 0;
			DisconnectReason Reason = Run( Engine, ( sender, Args, Inputs, Outputs ) =>
			{
				Calls++;
				// Stopping the channel with the error flag ends the connection after the first
				// message, so "never sent" never reaches the handler.
				Outputs.StopChannelFlag = true;
				Outputs.StopChannelErrorFlag = true;
				Outputs.StopChannelReason = "Database unavailable";
			} );
			Assert.Equal( 1, Calls );
			Assert.True( Reason.DueToIguana );
			Assert.True( Reason.DueToError );
			Assert.Equal( "Database unavailable", Reason.Description );
			Engine.WaitFor( " D Error (ref 1): Database unavailable" );
		}
	}

	[Fact]
	public void PreviewRaisesOnlyTheResubmissionPreviewEvent()
	{
		// In preview mode only ResubmissionPreviewMessageReceived fires, and the MessageReceived
		// counter shows that the other event stays silent.
		using ( var Engine = new EngineProcess( "--preview", "D=" + EngineProcess.MessageFile( "preview me" ) ) )
		{
			var Destination = new Destination();
			var Previews = new List<string>();
			int Messages = 0;
			Destination.MessageReceived += ( sender, Args, Inputs, Outputs ) => Messages++;
			Destination.ResubmissionPreviewMessageReceived += ( sender, Args, Inputs, Outputs ) =>
			{
				Previews.Add( Inputs.Message );
				Outputs.MessageProcessedFlag = true;
			};
			Destination.Connect( "localhost", Engine.Port, "D" );
			Assert.True( Destination.WaitForDisconnectWithTimeout( 10000 ) );
			Destination.Dispose();
			Assert.Equal( new[] { "preview me" }, Previews );
			Assert.Equal( 0, Messages );
			Engine.WaitFor( "PREVIEW preview me answered: processed 1" );
		}
	}
}
