/*
 * Tests LogQuery against an engine whose channel D has already logged two delivered messages, each
 * followed by its Success entry. Query builds a LogQuery with the engine's port, a user and
 * channel D, and each test then changes one setting. Entries runs the query, asserts that it
 * succeeded and flattens each entry to "id type" for comparison. The failure cases check that
 * Execute reports problems through Success and ErrorDescription rather than throwing.
 */
using System;
using System.Linq;
using talmeTor.Iguana.Plugin;
using Xunit;

public class LogQueryTests
{
	/// <summary>
	/// Starts an engine whose destination channel D has delivered two processed messages, "alpha"
	/// (log id 1, Success 2) and "beta" (log id 3, Success 4).
	/// </summary>
	static EngineProcess EngineAfterDestinationRun()
	{
		// The destination run finishes before this returns, so the log already holds the four
		// entries, and the caller owns and disposes the engine.
		var Engine = new EngineProcess( "--destination", "D=" + EngineProcess.MessageFile( "alpha", "beta" ), "--user", "admin", "--password", "secret" );
		DestinationTests.Run( Engine, ( sender, Args, Inputs, Outputs ) => Outputs.MessageProcessedFlag = true );
		return Engine;
	}

	static LogQuery Query( EngineProcess Engine, string Password )
	{
		var Query = new LogQuery();
		Query.Port = Engine.Port;
		Query.Username = "admin";
		Query.Password = Password;
		Query.ChannelName = "D";
		return Query;
	}

	static string[] Entries( LogQuery Query )
	{
		LogQueryResult Result = Query.Execute();
		Assert.True( Result.Success, Result.ErrorDescription );
		// Entries are read by index from 0 to Count minus 1.
		return Enumerable.Range( 0, Result.Message.Count ).Select( i => Result.Message[i].MessageLogId + " " + Result.Message[i].MessageType ).ToArray();
	}

	[Fact]
	public void QueryByChannelReturnsTheEntriesWithTheirFields()
	{
		using ( var Engine = EngineAfterDestinationRun() )
		{
			// Start lies a minute before now, which is wide enough to cover the run that happened
			// before this line.
			DateTime Start = DateTime.Now.AddMinutes( -1 );
			LogQueryResult Result = Query( Engine, "secret" ).Execute();
			Assert.True( Result.Success );
			Assert.Equal( 4, Result.Message.Count );
			LogMessage Message = Result.Message[0], Success = Result.Message[1];
			Assert.Equal( new[] { "D", "Message", "alpha", "1", "" }, new[] { Message.ChannelName, Message.MessageType, Message.Content, Message.MessageLogId, Message.ReferenceLogId } );
			Assert.Equal( new[] { "Success", "2", "1" }, new[] { Success.MessageType, Success.MessageLogId, Success.ReferenceLogId } );
			// TimeStamp plus Milliseconds gives the full time of the entry, which must fall inside
			// that window.
			Assert.InRange( Message.TimeStamp.AddMilliseconds( Message.Milliseconds ), Start, DateTime.Now );
			Assert.InRange( Message.Milliseconds, 0, 999 );
			Assert.False( Message.Deleted || Message.MarkedError || Message.Resubmitted || Message.IsResubmission );
			// Indexing at Count is out of range and throws PluginException.
			Assert.Throws<PluginException>( () => Result.Message[Result.Message.Count] );
		}
	}

	[Fact]
	public void SettingsNarrowTheResult()
	{
		using ( var Engine = EngineAfterDestinationRun() )
		{
			LogQuery NoSuccess = Query( Engine, "secret" );
			NoSuccess.IncludeSuccessMessages = false;
			// Without Success entries only ids 1 and 3 remain.
			Assert.Equal( new[] { "1 Message", "3 Message" }, Entries( NoSuccess ) );
			LogQuery Filtered = Query( Engine, "secret" );
			// The filter matches content, and "bet" occurs only in "beta".
			Filtered.Filter = "bet";
			Assert.Equal( new[] { "3 Message" }, Entries( Filtered ) );
			LogQuery ById = Query( Engine, "secret" );
			// Asking for log id 3 returns that message together with the Success entry that refers
			// to it, id 4.
			ById.MessageLogId = "3";
			Assert.Equal( new[] { "3 Message", "4 Success" }, Entries( ById ) );
			LogQuery Later = Query( Engine, "secret" );
			// A start time after the run excludes every entry.
			Later.After = DateTime.Now.AddSeconds( 1 );
			Assert.Empty( Entries( Later ) );
		}
	}

	[Fact]
	public void FailuresGiveSuccessFalseWithADescription()
	{
		using ( var Engine = EngineAfterDestinationRun() )
		{
			LogQueryResult Refused = Query( Engine, "wrong" ).Execute();
			Assert.False( Refused.Success );
			Assert.Equal( "Login failed: wrong user name or password", Refused.ErrorDescription );
			LogQuery Encrypted = Query( Engine, "secret" );
			Encrypted.Encrypt = true;
			Assert.False( Encrypted.Execute().Success );
		}
		LogQuery Unreachable = new LogQuery();
		// Nothing listens on port 1, and the error text shows that the host defaults to localhost.
		Unreachable.Port = 1;
		LogQueryResult Result = Unreachable.Execute();
		Assert.False( Result.Success );
		Assert.Contains( "Could not connect to localhost:1", Result.ErrorDescription );
	}
}
