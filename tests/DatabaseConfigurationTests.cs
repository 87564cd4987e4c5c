using System ;
using System.Collections.Generic ;
using System.IO ;
using System.Threading ;
using Microsoft.Extensions.Configuration ;
using Xunit ;

public class DatabaseConfigurationTests
{
	[Fact]
	public void LoadsRowsAndReloadsOnChangeUntilDisposed()
	{
		using var server = new SqlServerStandIn() ;
		server.Rows = new Dictionary<string,string> { [ "A" ] = "1", [ "B:C" ] = "2", [ "N" ] = null } ;
		var root = Build( server.ConnectionString, "true", null ) ;
		Assert.Equal( "1", root[ "A" ] ) ;
		// The lowercase key still matches because configuration keys are case-insensitive.
		Assert.Equal( "1", root[ "a" ] ) ;
		Assert.Equal( "2", root[ "B:C" ] ) ;

		server.Rows = new Dictionary<string,string> { [ "A" ] = "3" } ;
		// Waits up to 50 × 200 ms, ten seconds, for the reload to show.
		for ( int i = 0 ; i < 50 && root[ "A" ] != "3" ; i++ ) Thread.Sleep( 200 ) ;
		Assert.Equal( "3", root[ "A" ] ) ;
		Assert.Null( root[ "B:C" ] ) ;
		( (IDisposable) root ).Dispose() ;

		server.Rows = new Dictionary<string,string> { [ "A" ] = "4" } ;
		// Six seconds is longer than QueryChangeMonitor's default interval, so a monitor still
		// polling would have picked up "4".
		Thread.Sleep( 6000 ) ;
		Assert.Equal( "3", root[ "A" ] ) ;
	}

	[Fact]
	public void LogsFailures()
	{
		var log = Path.GetTempFileName() ;
		Build( "Data Source=127.0.0.1,1;Connect Timeout=1", "true", log ) ;
		var text = File.ReadAllText( log ) ;
		Assert.Contains( "Monitor of Configuration Database Failed", text ) ;
		Assert.Contains( "Load of Configuration Database Failed", text ) ;
	}

	[Fact]
	public void DisabledTriesNoConnection()
	{
		var log = Path.GetTempFileName() ;
		Build( "Data Source=127.0.0.1,1;Connect Timeout=1", "false", log ) ;
		Assert.Empty( File.ReadAllText( log ) ) ;
	}

	static IConfigurationRoot Build( string connectionString, string isEnabled, string log ) => new ConfigurationBuilder().AddInMemoryCollection( new Dictionary<string,string>
	{
		[ "Configuration:Database:IsEnabled" ] = isEnabled,
		[ "Configuration:Database:ConnectionString" ] = connectionString,
		[ "Logging:Path" ] = log,
	} ).AddDatabaseConfiguration().Build() ;
}
