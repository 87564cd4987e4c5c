/*
 * Supplies configuration key/value pairs from a SQL query and reloads them when the query's
 * results change. The source passes the provider the configuration built from earlier sources. The
 * provider reads its enabled flag, connection string and query from that configuration, falling
 * back to defaults, and then starts a QueryChangeMonitor from its constructor. Each Changed event
 * runs Load, which replaces Data with the query's rows, and then OnReload to notify consumers.
 * Disposing unsubscribes, stops and releases the monitor, and failures are logged through
 * SimpleFileLogger instead of thrown.
 */
using System ;
using System.Collections.Generic ;
using System.Data.SqlClient ;
using Microsoft.Extensions.Configuration ;
using Platform.Sql.ChangeMonitor ;

namespace Platform.Configuration.DatabaseConfiguration
{
	public class DatabaseConfigurationProvider
	:
		ConfigurationProvider,
		IDisposable
	{
		public DatabaseConfigurationProvider( IConfiguration configuration )
		{
			// A value that isn't a parseable boolean, such as "yes", leaves the provider enabled.
			if ( !bool.TryParse( configuration.GetValue<string>( "Configuration:Database:IsEnabled", "true" ), out _IsEnabled ) ) _IsEnabled = true ;
			_ConnectionString = configuration.GetValue<string>( "Configuration:Database:ConnectionString", "Data Source=.;Initial Catalog=Configuration;Integrated Security=true" ) ;
			_SqlQueryString = configuration.GetValue<string>( "Configuration:Database:Query", "SELECT Name, Value FROM ConfigurationSettings" ) ;
			_Configuration = configuration ;

			StartListening() ;
		}

		/// <summary>
		/// Passes false, so the monitor is released only through Dispose(true).
		/// </summary>
		~DatabaseConfigurationProvider()
		{
			Dispose( false ) ;
		}

		public void Dispose()
		{
			Dispose( true ) ;
			GC.SuppressFinalize( this ) ;
		}

		protected virtual void Dispose( bool disposing )
		{
			if ( disposing ) 
			{
				StopListening() ;
			}
		}

		private void StartListening()
		{
			try
			{
				if ( !_IsEnabled ) return ;
				// Guards against creating a second monitor.
				if ( _Monitor != null ) return ;

				_Monitor = new QueryChangeMonitor( null ) ;
				_Monitor.Name = "Database Configuration" ;
				_Monitor.Changed += OnMonitorChanged ;
				_Monitor.Start( _ConnectionString, _SqlQueryString ) ;
			}
			catch ( Exception exc )
			{
				Platform.Logging.SimpleFileLogger.WriteLine( _Configuration.GetSection( "Logging" ), "Monitor of Configuration Database Failed: {0}\r\n{1}", exc.Message, exc.ToString() ) ;
				_Monitor.Dispose() ;
				_Monitor = null ;
			}
		}

		private void StopListening()
		{
			try
			{
				if ( _Monitor == null ) return ;

				// Unsubscribes first, so later Changed events no longer reach this provider.
				_Monitor.Changed -= OnMonitorChanged ;
				_Monitor.Stop() ;
				_Monitor.Dispose() ;
				_Monitor = null ;
			}
			catch ( Exception exc )
			{
				Platform.Logging.SimpleFileLogger.WriteLine( _Configuration.GetSection( "Logging" ), "Monitor dispose of Configuration Database Failed: {0}\r\n{1}", exc.Message, exc.ToString() ) ;
				// Cleared even on failure, so a second Dispose returns early.
				_Monitor = null ;
			}
		}	

		private void OnMonitorChanged( object sender, EventArgs e )
		{
			try
			{
				Load() ;
				// OnReload signals change tokens so consumers see the new values; it runs even
				// when Load has logged a failure and kept the old Data.
				OnReload() ;
			}
			catch ( Exception exc )
			{
				Platform.Logging.SimpleFileLogger.WriteLine( _Configuration.GetSection( "Logging" ), "Reload of Configuration Database Failed: {0}\r\n{1}", exc.Message, exc.ToString() ) ;
			}
		}

		public override void Load()
		{
			// When disabled, Data stays empty and no query runs.
			if ( !_IsEnabled ) return ;

			// Keys match case-insensitively, so a later row whose name differs only in case
			// overwrites the earlier one.
			var data = new Dictionary<string,string>( StringComparer.OrdinalIgnoreCase ) ;
			try
			{
				using ( var connection = new SqlConnection( _ConnectionString ) )
				using ( var command = connection.CreateCommand() )
				{
					if ( connection.State == System.Data.ConnectionState.Closed ) connection.Open() ;

					command.CommandText = _SqlQueryString ;
					command.CommandTimeout = 20 ;
					command.CommandType = System.Data.CommandType.Text ;

					using ( var reader = command.ExecuteReader() )
					while ( reader.Read() )
					{
						// Column 0 holds the setting name and column 1 its value, and a NULL value
						// is stored as null.
						string key = reader.GetString( 0 ) ;
						string value = reader.IsDBNull( 1 ) ? null : reader.GetString( 1 ) ;

						data[ key ] = value ;
					}
				}

				// Assigned only after every row is read, so a failure partway through leaves the
				// previous Data in place.
				Data = data ;
			}
			catch ( Exception exc )
			{
				Platform.Logging.SimpleFileLogger.WriteLine( _Configuration.GetSection( "Logging" ), "Load of Configuration Database Failed: {0}\r\n{1}", exc.Message, exc.ToString() ) ;
			}
		}

		private bool _IsEnabled ;
		private string _ConnectionString ;
		private string _SqlQueryString ;
		private IConfiguration _Configuration ;
		private QueryChangeMonitor _Monitor ;
	}

	public class DatabaseConfigurationSource
	:
		IConfigurationSource
	{
		public DatabaseConfigurationSource( IConfiguration configuration )
		{
			_Configuration = configuration ;
		}

		/// <summary>
		/// Each Build call creates a new provider with its own monitor.
		/// </summary>
		public IConfigurationProvider Build(IConfigurationBuilder builder)
		{
			return new DatabaseConfigurationProvider( _Configuration ) ;
		}

		IConfiguration _Configuration ;
	}
}
