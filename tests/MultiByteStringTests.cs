/*
 * Checks that MultiByteString holds text as zero-terminated UTF-8 that getUniString reads back
 * unchanged, that null input reads back as an empty string, and that a zero pointer reads back as
 * null.
 */
using System;
using talmeTor.Iguana.Plugin;
using Xunit;

public class MultiByteStringTests
{
	[Fact]
	public void RoundTripsUtf8AndNull()
	{
		var Text = new MultiByteString( "Grüße, Ærø – 日本" );
		Assert.Equal( (byte)0, System.Runtime.InteropServices.Marshal.ReadByte( Text.mbPtr(), System.Text.Encoding.UTF8.GetByteCount( "Grüße, Ærø – 日本" ) ) );
		Assert.Equal( "Grüße, Ærø – 日本", MultiByteString.getUniString( Text.mbPtr() ) );
		Assert.Equal( "", MultiByteString.getUniString( new MultiByteString( null ).mbPtr() ) );
		Assert.Null( MultiByteString.getUniString( IntPtr.Zero ) );
	}
}
