// Stand-in for the engine that plugins connect to. It is not the real engine: it plays it on one
// TCP port for the IGC stand-in (stubs/IGC), serves destination and source channels from files
// and keeps a message log in memory, printing each entry as it is made. The line protocol is
// described at the top of stubs/IGC/IGC.c.
//
//   mono Engine.exe --port N [--destination CH=FILE] [--preview CH=FILE] [--source CH]
//                   [--user U --password P]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Engine
{
	class Entry
	{
		public string Channel, Type, Content, LogId, ReferenceLogId;
		public DateTime Time;
		public bool FromSource;
	}

	class Channel
	{
		public string Name;
		public bool IsSource;
		public Queue<string> Previews = new Queue<string>(), Messages = new Queue<string>();
		// The log id of the message at the head of Messages once it has been logged.
		public string PendingLogId;
	}

	static class Program
	{
		static readonly List<Entry> Log = new List<Entry>();
		static readonly Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();
		// The twelve flags of a QUERY frame, in order; an Error entry also needs its Marked/Unmarked flag.
		static readonly string[] TypeOfFlag = { "Message", "Ack", "Success", "Warning", "Error", "", "", "Info", "Debug" };
		const int UnmarkedErrors = 6, NonDeleted = 10, SourceLogs = 11;
		static string User = "", Password = "";

		static int Main( string[] args )
		{
			int Port = 0;
			for ( int i = 0; i + 1 < args.Length; i += 2 )
			{
				string Value = args[i + 1];
				string[] Pair = Value.Split( new[] { '=' }, 2 );
				switch ( args[i] )
				{
					case "--port": Port = int.Parse( Value ); break;
					case "--user": User = Value; break;
					case "--password": Password = Value; break;
					case "--source": GetChannel( Value ).IsSource = true; break;
					case "--destination":
					case "--preview":
						Queue<string> Queue = args[i] == "--preview" ? GetChannel( Pair[0] ).Previews : GetChannel( Pair[0] ).Messages;
						foreach ( string Line in File.ReadAllText( Pair[1], Encoding.UTF8 ).Split( '\n' ).Where( l => l != "" ) )
							Queue.Enqueue( Line );
						break;
					default:
						Console.Error.WriteLine( "Unknown option " + args[i] );
						return 2;
				}
			}
			var Listener = new TcpListener( IPAddress.Loopback, Port );
			Listener.Start();
			Console.WriteLine( "Engine listening on port " + ( (IPEndPoint)Listener.LocalEndpoint ).Port );
			while ( true )
			{
				TcpClient Client = Listener.AcceptTcpClient();
				new Thread( () => Serve( Client ) ) { IsBackground = true }.Start();
			}
		}

		static Channel GetChannel( string Name )
		{
			Channel Result;
			if ( !Channels.TryGetValue( Name, out Result ) )
				Channels[Name] = Result = new Channel { Name = Name };
			return Result;
		}

		static Entry Add( Channel Channel, string Type, string Content, string ReferenceLogId )
		{
			lock ( Log )
			{
				var Entry = new Entry { Channel = Channel.Name, Type = Type, Content = Content, LogId = ( Log.Count + 1 ).ToString(), ReferenceLogId = ReferenceLogId ?? "", Time = DateTime.Now, FromSource = Channel.IsSource };
				Log.Add( Entry );
				Console.WriteLine( "LOG " + Entry.LogId + " " + Entry.Time.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) + " " + Entry.Channel + " " + Entry.Type + ( Entry.ReferenceLogId != "" ? " (ref " + Entry.ReferenceLogId + ")" : "" ) + ": " + Escape( Content ) );
				return Entry;
			}
		}

		static string Escape( string Field )
		{
			return Field.Replace( "\\", "\\\\" ).Replace( "\t", "\\t" ).Replace( "\n", "\\n" ).Replace( "\r", "\\r" );
		}

		static string[] Split( string Line )
		{
			return Line.Split( '\t' ).Select( Field =>
			{
				var Text = new StringBuilder();
				for ( int i = 0; i < Field.Length; i++ )
				{
					char c = Field[i];
					if ( c == '\\' && i + 1 < Field.Length )
					{
						c = Field[++i];
						c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
					}
					Text.Append( c );
				}
				return Text.ToString();
			} ).ToArray();
		}

		static void Send( TextWriter Writer, params string[] Fields )
		{
			Writer.Write( string.Join( "\t", Fields.Select( Escape ) ) + "\n" );
		}

		// Reads the plugin's LOG frames up to the frame named Kind; null when the plugin is gone.
		static string[] ReadAnswer( TextReader Reader, string Kind, int Count, List<string[]> Logs )
		{
			string Line;
			while ( ( Line = Reader.ReadLine() ) != null )
			{
				string[] Fields = Split( Line );
				if ( Fields[0] == "LOG" && Fields.Length == 3 )
					Logs.Add( Fields );
				else if ( Fields[0] == Kind && Fields.Length == Count )
					return Fields;
			}
			return null;
		}

		static void Serve( TcpClient Client )
		{
			try
			{
				using ( Client )
				{
					var Stream = Client.GetStream();
					var Reader = new StreamReader( Stream, new UTF8Encoding( false ) );
					var Writer = new StreamWriter( Stream, new UTF8Encoding( false ) ) { AutoFlush = true };
					string Line = Reader.ReadLine();
					if ( Line == null )
						return;
					string[] Fields = Split( Line );
					Channel Channel;
					if ( Fields[0] == "QUERY" && Fields.Length == 9 )
						Query( Writer, Fields );
					else if ( ( Fields[0] == "DESTINATION" || Fields[0] == "SOURCE" ) && Fields.Length == 2 && Channels.TryGetValue( Fields[1], out Channel ) && Channel.IsSource == ( Fields[0] == "SOURCE" ) )
					{
						Send( Writer, "OK" );
						if ( Channel.IsSource )
							ServeSource( Reader, Writer, Channel );
						else
							ServeDestination( Reader, Writer, Channel );
					}
					else
						Send( Writer, "ERROR", Fields.Length == 2 ? "Unknown " + Fields[0].ToLower() + " channel '" + Fields[1] + "'" : "Unknown request " + Fields[0] );
				}
			}
			catch ( IOException Exception )
			{
				Console.WriteLine( "Connection ended: " + Exception.Message );
			}
		}

		static void ServeDestination( TextReader Reader, TextWriter Writer, Channel Channel )
		{
			while ( Channel.Previews.Count > 0 )
			{
				var Logs = new List<string[]>();
				Send( Writer, "PREVIEW", "", Channel.Previews.Peek() );
				string[] Result = ReadAnswer( Reader, "RESULT", 7, Logs );
				if ( Result == null )
					return;
				Console.WriteLine( "PREVIEW " + Escape( Channel.Previews.Dequeue() ) + " answered: processed " + Result[1] + ", resend " + Result[2] + ", delay " + Result[3] + ", stop " + Result[4] + ", stop error " + Result[5] + ", reason '" + Result[6] + "'" + string.Concat( Logs.Select( Log => "; " + Log[1] + " " + Escape( Log[2] ) ) ) );
			}
			while ( Channel.Messages.Count > 0 )
			{
				string Text = Channel.Messages.Peek();
				if ( Channel.PendingLogId == null )
					Channel.PendingLogId = Add( Channel, "Message", Text, null ).LogId;
				string LogId = Channel.PendingLogId;
				var Logs = new List<string[]>();
				Send( Writer, "MESSAGE", LogId, Text );
				string[] Result = ReadAnswer( Reader, "RESULT", 7, Logs );
				if ( Result == null )
					return;
				foreach ( string[] Log in Logs )
					Add( Channel, Log[1], Log[2], LogId );
				bool Stop = Result[4] == "1";
				if ( Result[2] == "1" && Result[1] != "1" )
				{
					if ( !Stop )
						Thread.Sleep( int.Parse( Result[3] ) );
				}
				else
				{
					Add( Channel, Result[1] == "1" ? "Success" : "Error", Result[1] == "1" ? "Message processed" : "Message not processed", LogId );
					Channel.Messages.Dequeue();
					Channel.PendingLogId = null;
				}
				if ( Stop )
				{
					StopChannel( Writer, Channel, Result[5] == "1", Result[6], LogId );
					return;
				}
			}
			Send( Writer, "STOP", "0", "No more messages for channel '" + Channel.Name + "'" );
		}

		static void ServeSource( TextReader Reader, TextWriter Writer, Channel Channel )
		{
			while ( true )
			{
				var Logs = new List<string[]>();
				Send( Writer, "REQUEST" );
				string[] Outbound = ReadAnswer( Reader, "OUTBOUND", 6, Logs );
				if ( Outbound == null )
					return;
				string Text = Outbound[2];
				string LogId = Text != "" ? Add( Channel, "Message", Text, null ).LogId : "";
				foreach ( string[] Log in Logs )
					Add( Channel, Log[1], Log[2], LogId );
				Send( Writer, "COMPLETED", Outbound[1], LogId, Text != "" ? "1" : "0" );
				if ( Outbound[3] == "1" )
				{
					StopChannel( Writer, Channel, Outbound[4] == "1", Outbound[5], LogId );
					return;
				}
				if ( Text == "" )
					Thread.Sleep( 200 );
			}
		}

		static void StopChannel( TextWriter Writer, Channel Channel, bool Error, string Reason, string LogId )
		{
			if ( Error )
				Add( Channel, "Error", Reason, LogId );
			Send( Writer, "STOP", Error ? "1" : "0", Reason != "" ? Reason : "Channel '" + Channel.Name + "' stopped at the plugin's request" );
		}

		static void Query( TextWriter Writer, string[] Fields )
		{
			if ( Fields[1] != User || Fields[2] != Password )
			{
				Send( Writer, "ERROR", "Login failed: wrong user name or password" );
				return;
			}
			string Flags = Fields[6];
			double After = double.Parse( Fields[7], CultureInfo.InvariantCulture ), Before = double.Parse( Fields[8], CultureInfo.InvariantCulture );
			List<Entry> Entries;
			lock ( Log )
				Entries = Log.ToList();
			foreach ( Entry Entry in Entries )
			{
				int Flag = Array.IndexOf( TypeOfFlag, Entry.Type );
				if ( Flag < 0 || Flags[Flag] != '1' || ( Entry.Type == "Error" && Flags[UnmarkedErrors] != '1' ) || Flags[NonDeleted] != '1' || ( Entry.FromSource && Flags[SourceLogs] != '1' ) )
					continue;
				if ( ( Fields[3] != "" && Entry.Channel != Fields[3] ) || ( Fields[5] != "" && Entry.LogId != Fields[5] && Entry.ReferenceLogId != Fields[5] ) || !Entry.Content.Contains( Fields[4] ) )
					continue;
				if ( ( After != 0 && Entry.Time <= DateTime.FromOADate( After ) ) || ( Before != 0 && Entry.Time >= DateTime.FromOADate( Before ) ) )
					continue;
				DateTime Second = Entry.Time.AddTicks( -( Entry.Time.Ticks % TimeSpan.TicksPerSecond ) );
				Send( Writer, "ENTRY", Entry.Channel, Entry.Type, Entry.Content, Entry.LogId, Entry.ReferenceLogId, Second.ToOADate().ToString( "R", CultureInfo.InvariantCulture ), Entry.Time.Millisecond.ToString(), "0", "0", "0", "0" );
			}
			Send( Writer, "END" );
		}
	}
}
