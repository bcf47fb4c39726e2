// A plugin program that shows how the library is used:
//   Example destination HOST PORT CHANNEL        receives messages and marks them processed
//   Example source HOST PORT CHANNEL FILE        supplies each line of FILE as a message
//   Example query HOST PORT USER PASSWORD [FILTER]   lists the engine's log
using System;
using System.IO;
using talmeTor.Iguana.Plugin;

static class Example
{
	/// <summary>
	/// Returns 0 when a mode finishes, 1 when a PluginException escapes or the query fails, and 2
	/// for arguments that match no mode; a PORT that is not a number makes int.Parse throw a
	/// FormatException, which this catch does not take.
	/// </summary>
	static int Main( string[] args )
	{
		try
		{
			// With no arguments Mode is empty, so no check matches and the usage text follows.
			string Mode = args.Length > 0 ? args[0] : "";
			if ( Mode == "destination" && args.Length == 4 )
				return RunDestination( args[1], int.Parse( args[2] ), args[3] );
			if ( Mode == "source" && args.Length == 5 )
				return RunSource( args[1], int.Parse( args[2] ), args[3], args[4] );
			// Five arguments run the query with an empty filter, and six pass the last one as
			// FILTER.
			if ( Mode == "query" && ( args.Length == 5 || args.Length == 6 ) )
				return RunQuery( args[1], int.Parse( args[2] ), args[3], args[4], args.Length == 6 ? args[5] : "" );
			Console.Error.WriteLine( "Usage: Example destination HOST PORT CHANNEL | source HOST PORT CHANNEL FILE | query HOST PORT USER PASSWORD [FILTER]" );
			return 2;
		}
		catch ( PluginException Exception )
		{
			Console.Error.WriteLine( "Error: " + Exception.Message );
			return 1;
		}
	}

	// Messages may hold carriage returns between segments; they are shown as line breaks.
	static string Show( string Text )
	{
		return Text.Replace( "\r", Environment.NewLine );
	}

	/// <summary>
	/// Handlers are attached before Connect; once WaitForDisconnect returns, the reason is printed
	/// and the object disposed, and 0 is returned whatever the reason says.
	/// </summary>
	static int RunDestination( string Host, int Port, string Channel )
	{
		Destination Destination = new Destination();
		Destination.MessageReceived += ( sender, Args, Inputs, Outputs ) =>
		{
			Console.WriteLine( "Message " + Inputs.MessageLogId + ": " + Show( Inputs.Message ) );
			Outputs.AddInfoLogMessage( "The example processed message " + Inputs.MessageLogId );
			// Every message is marked processed, whatever its content.
			Outputs.MessageProcessedFlag = true;
		};
		// Resubmission previews get the same answer, with their own console prefix and log text.
		Destination.ResubmissionPreviewMessageReceived += ( sender, Args, Inputs, Outputs ) =>
		{
			Console.WriteLine( "Preview " + Inputs.MessageLogId + ": " + Show( Inputs.Message ) );
			Outputs.AddInfoLogMessage( "The example would process this message" );
			Outputs.MessageProcessedFlag = true;
		};
		Destination.Disconnected += ( sender, Args ) => Console.WriteLine( "Disconnected" );
		Console.WriteLine( "Connecting to destination channel " + Channel );
		Destination.Connect( Host, Port, Channel );
		Destination.WaitForDisconnect();
		PrintReason( Destination.DisconnectReason );
		Destination.Dispose();
		return 0;
	}

	static int RunSource( string Host, int Port, string Channel, string FileName )
	{
		// TrimEnd drops the file's final line breaks so they add no empty message, and "a\nb\n"
		// gives "a" and "b"; splitting on '\n' alone leaves any '\r' of CRLF endings on each line,
		// and an empty file gives one empty message.
		string[] Lines = File.ReadAllText( FileName ).TrimEnd( '\n' ).Split( '\n' );
		int Next = 0;
		Source Source = new Source();
		Source.MessageRequested += ( sender, Args, Inputs, Outputs ) =>
		{
			Outputs.OutboundMessage = Lines[Next];
			// Plugin ids are one-based line numbers: the first request sends "1", the second "2".
			Outputs.PluginMessageId = ( Next + 1 ).ToString();
			// The last line stops the channel once the engine has it.
			Outputs.StopChannelFlag = ++Next == Lines.Length;
		};
		Source.MessageRequestCompleted += ( sender, Args, Inputs, Outputs ) =>
			Console.WriteLine( "Completed line " + Inputs.PluginMessageId + ": log id " + Inputs.MessageLogId + ", processed " + Inputs.MessageProcessed );
		Source.Disconnected += ( sender, Args ) => Console.WriteLine( "Disconnected" );
		Console.WriteLine( "Connecting to source channel " + Channel );
		Source.Connect( Host, Port, Channel );
		Source.WaitForDisconnect();
		PrintReason( Source.DisconnectReason );
		Source.Dispose();
		return 0;
	}

	static void PrintReason( DisconnectReason Reason )
	{
		Console.WriteLine( "Disconnect reason: due to engine " + Reason.DueToIguana + ", due to plugin " + Reason.DueToPlugin + ", due to error " + Reason.DueToError + ", description: " + Reason.Description );
	}

	static int RunQuery( string Host, int Port, string User, string Password, string Filter )
	{
		LogQuery Query = new LogQuery();
		Query.Host = Host;
		Query.Port = Port;
		Query.Username = User;
		Query.Password = Password;
		Query.Filter = Filter;
		LogQueryResult Result = Query.Execute();
		if ( !Result.Success )
		{
			Console.WriteLine( "Query failed: " + Result.ErrorDescription );
			return 1;
		}
		for ( int i = 0; i < Result.Message.Count; i++ )
		{
			LogMessage Message = Result.Message[i];
			// A Milliseconds value of 7 prints as .007 after TimeStamp's seconds, and carriage
			// returns in the content become line breaks through Show.
			Console.WriteLine( "{0:yyyy-MM-dd HH:mm:ss}.{1:000} {2} {3} {4} (ref {5}): {6}", Message.TimeStamp, Message.Milliseconds, Message.ChannelName, Message.MessageType, Message.MessageLogId, Message.ReferenceLogId, Show( Message.Content ) );
		}
		Console.WriteLine( Result.Message.Count + " entries" );
		return 0;
	}
}
