// A stand-in for SQL Server, for the tests: speaks just enough of its wire protocol (TDS) for
// System.Data.SqlClient to log in and read one Name/Value table, Rows, as the answer to every batch.
using System ;
using System.Collections.Generic ;
using System.IO ;
using System.Net ;
using System.Net.Sockets ;
using System.Text ;
using System.Threading.Tasks ;

public class SqlServerStandIn
:
	IDisposable
{
	public SqlServerStandIn()
	{
		_Listener.Start() ;
		Task.Run( Accept ) ;
	}

	public Dictionary<string,string> Rows = new Dictionary<string,string>() ;

	public string ConnectionString => "Data Source=127.0.0.1," + ( (IPEndPoint) _Listener.LocalEndpoint ).Port + ";User ID=sa;Password=sa;Encrypt=false" ;

	public void Dispose()
	{
		_Listener.Stop() ;
	}

	private async Task Accept()
	{
		while ( true )
		{
			var client = await _Listener.AcceptTcpClientAsync() ;
			_ = Task.Run( () => Serve( client.GetStream() ) ) ;
		}
	}

	private void Serve( NetworkStream stream )
	{
		var header = new byte[ 8 ] ;
		while ( true )
		{
			stream.ReadExactly( header ) ;
			// The request body is discarded unread, so unlike SQL Server this stub checks no login
			// credentials and no query text, and any login succeeds.
			stream.ReadExactly( new byte[ ( header[ 2 ] << 8 | header[ 3 ] ) - 8 ] ) ;
			var payload = new MemoryStream() ;
			var writer = new BinaryWriter( payload ) ;
			var rows = Rows ;
			if ( header[ 0 ] == 0x12 ) writer.Write( Convert.FromHexString( "00000B00060100110001FF10000000000002" ) ) ;
			else if ( header[ 0 ] == 0x10 ) writer.Write( Convert.FromHexString( "AD0A0001740000040010000000FD0000C1000000000000000000" ) ) ;
			else if ( header[ 0 ] != 0x01 ) continue ;
			else
			{
				writer.Write( Convert.FromHexString( "810200" ) ) ;
				foreach ( var name in new[] { "Name", "Value" } )
				{
					writer.Write( Convert.FromHexString( "000000000100E7401F0904D00034" ) ) ;
					writer.Write( (byte) name.Length ) ;
					writer.Write( Encoding.Unicode.GetBytes( name ) ) ;
				}
				foreach ( var row in rows )
				{
					writer.Write( (byte) 0xD1 ) ;
					foreach ( var value in new[] { row.Key, row.Value } )
					{
						writer.Write( (ushort) ( value?.Length * 2 ?? 0xFFFF ) ) ;
						writer.Write( Encoding.Unicode.GetBytes( value ?? "" ) ) ;
					}
				}
				writer.Write( Convert.FromHexString( "FD1000C100" ) ) ;
				writer.Write( (long) rows.Count ) ;
			}
			var length = payload.Length + 8 ;
			stream.Write( new byte[] { 4, 1, (byte) ( length >> 8 ), (byte) length, 0, 0, 1, 0 } ) ;
			stream.Write( payload.ToArray() ) ;
		}
	}

	private TcpListener _Listener = new TcpListener( IPAddress.Loopback, 0 ) ;
}
