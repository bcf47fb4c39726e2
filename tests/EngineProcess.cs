using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The wrappers keep static event tables; one test at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

/// <summary>
/// Runs the engine stand-in (stubs/Engine) under mono on a free port and collects what it prints.
/// </summary>
sealed class EngineProcess : IDisposable
{
	public readonly int Port;
	readonly Process Process;
	readonly List<string> Lines = new List<string>();

	public EngineProcess( params string[] Args )
	{
		string Engine = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Engine.exe" );
		var Start = new ProcessStartInfo( "mono", "\"" + Engine + "\" --port 0 " + string.Join( " ", Args.Select( a => "\"" + a + "\"" ) ) )
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			StandardOutputEncoding = new UTF8Encoding( false ),
		};
		Process = Process.Start( Start );
		new Thread( () =>
		{
			string Line;
			while ( ( Line = Process.StandardOutput.ReadLine() ) != null )
				lock ( Lines )
				{
					Lines.Add( Line );
					Monitor.PulseAll( Lines );
				}
		} ) { IsBackground = true }.Start();
		Port = int.Parse( WaitFor( "listening on port" ).Split( ' ' ).Last() );
	}

	/// <summary>
	/// Returns the first line printed that holds Text, waiting up to ten seconds for it.
	/// </summary>
	public string WaitFor( string Text )
	{
		DateTime End = DateTime.Now.AddSeconds( 10 );
		lock ( Lines )
		{
			string Line;
			while ( ( Line = Lines.FirstOrDefault( l => l.Contains( Text ) ) ) == null )
			{
				Assert.True( DateTime.Now < End, "The engine printed no line with " + Text + ":\n" + string.Join( "\n", Lines ) );
				Monitor.Wait( Lines, 100 );
			}
			return Line;
		}
	}

	public string[] Printed()
	{
		lock ( Lines )
			return Lines.ToArray();
	}

	/// <summary>
	/// Writes the lines to a new temporary file, one message each.
	/// </summary>
	public static string MessageFile( params string[] Messages )
	{
		string Name = Path.GetTempFileName();
		File.WriteAllText( Name, string.Concat( Messages.Select( m => m + "\n" ) ), new UTF8Encoding( false ) );
		return Name;
	}

	public void Dispose()
	{
		Process.Kill();
		Process.Dispose();
	}
}
