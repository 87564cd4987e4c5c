/*
 * Appends one timestamped, formatted line to the file named by the section's Path key, or to
 * Platform.log when that key is absent.
 */
using System ;
using System.IO ;
using Microsoft.Extensions.Configuration ;

namespace Platform.Logging
{
	public static class SimpleFileLogger
	{
		public static void WriteLine( IConfiguration section, string format, params object[] args )
		{
			File.AppendAllText( section[ "Path" ] ?? "Platform.log", DateTime.Now.ToString( "o" ) + " " + string.Format( format, args ) + Environment.NewLine ) ;
		}
	}
}
