/*
 * Polls a SQL query on a timer and raises Changed whenever the rows it returns differ from the
 * last read. Start takes a baseline read synchronously, then a thread-pool timer re-reads every
 * interval, five seconds when none is given; Stop or Dispose ends polling. Each read flattens
 * every field into one string, so change detection is plain string equality.
 */
using System ;
using System.Data.SqlClient ;
using System.Text ;
using System.Threading ;

namespace Platform.Sql.ChangeMonitor
{
	public class QueryChangeMonitor
	:
		IDisposable
	{
		public QueryChangeMonitor( TimeSpan? interval )
		{
			_Interval = interval ?? TimeSpan.FromSeconds( 5 ) ;
		}

		public string Name { get ; set ; }

		public event EventHandler Changed ;

		public void Start( string connectionString, string query )
		{
			_ConnectionString = connectionString ;
			_Query = query ;
			// Nothing here catches errors, so a failing first read throws out of Start before any
			// timer exists.
			_Rows = Read() ;
			_Timer = new Timer( OnTimer, null, _Interval, _Interval ) ;
		}

		public void Stop()
		{
			_Timer?.Dispose() ;
			_Timer = null ;
		}

		public void Dispose()
		{
			Stop() ;
		}

		private void OnTimer( object state )
		{
			try
			{
				var rows = Read() ;
				if ( rows == _Rows ) return ;

				_Rows = rows ;
				Changed?.Invoke( this, EventArgs.Empty ) ;
			}
			catch
			{
			}
		}

		private string Read()
		{
			var rows = new StringBuilder() ;
			using ( var connection = new SqlConnection( _ConnectionString ) )
			using ( var command = new SqlCommand( _Query, connection ) )
			{
				connection.Open() ;
				using ( var reader = command.ExecuteReader() )
				while ( reader.Read() )
				for ( int i = 0 ; i < reader.FieldCount ; i++ ) rows.Append( reader[ i ] ).Append( '\0' ) ;
			}
			return rows.ToString() ;
		}

		private TimeSpan _Interval ;
		private string _ConnectionString ;
		private string _Query ;
		private string _Rows ;
		private Timer _Timer ;
	}
}
