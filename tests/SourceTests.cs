using System;
using System.Collections.Generic;
using System.Linq;
using talmeTor.Iguana.Plugin;
using Xunit;

public class SourceTests
{
	/// <summary>
	/// Supplies the messages in turn, stopping the channel with the last one, and returns each
	/// completion as "plugin id|log id|processed".
	/// </summary>
	static List<string> Run( EngineProcess Engine, params string[] Messages )
	{
		var Source = new Source();
		var Completed = new List<string>();
		int Next = 0;
		Source.MessageRequested += ( sender, Args, Inputs, Outputs ) =>
		{
			Outputs.OutboundMessage = Messages[Next];
			Outputs.PluginMessageId = "p" + Next;
			Outputs.StopChannelFlag = ++Next == Messages.Length;
		};
		Source.MessageRequestCompleted += ( sender, Args, Inputs, Outputs ) =>
			Completed.Add( Inputs.PluginMessageId + "|" + Inputs.MessageLogId + "|" + Inputs.MessageProcessed );
		Source.Connect( "localhost", Engine.Port, "S" );
		Assert.True( Source.WaitForDisconnectWithTimeout( 10000 ) );
		Assert.True( Source.DisconnectReason.DueToIguana );
		Source.Dispose();
		return Completed;
	}

	[Fact]
	public void SentMessagesCompleteWithTheirIdsAndAreLogged()
	{
		using ( var Engine = new EngineProcess( "--source", "S" ) )
		{
			// Both messages are processed and get log ids 1 and 2 in the order sent.
			Assert.Equal( new[] { "p0|1|True", "p1|2|True" }, Run( Engine, "first", "zweite Nachricht ü" ) );
			Assert.StartsWith( "LOG 1 ", Engine.WaitFor( " S Message: first" ) );
			Assert.StartsWith( "LOG 2 ", Engine.WaitFor( " S Message: zweite Nachricht ü" ) );
		}
	}

	[Fact]
	public void EmptyMessageCompletesUnprocessedWithoutLogEntry()
	{
		using ( var Engine = new EngineProcess( "--source", "S" ) )
		{
			// The empty first message gets no log id and is not processed, so "last" takes log id
			// 1 and only one LOG line is printed.
			Assert.Equal( new[] { "p0||False", "p1|1|True" }, Run( Engine, "", "last" ) );
			Engine.WaitFor( "LOG 1 " );
			Assert.Single( Engine.Printed(), l => l.StartsWith( "LOG " ) );
		}
	}
}
