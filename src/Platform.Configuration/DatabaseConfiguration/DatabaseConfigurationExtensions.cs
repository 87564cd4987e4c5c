/*
 * Registers a database source whose settings (connection, query, enabled flag) come from sources
 * added earlier.
 */
using Platform.Configuration.DatabaseConfiguration ;

namespace Microsoft.Extensions.Configuration
{
	public static class DatabaseConfigurationExtensions
	{
		public static IConfigurationBuilder AddDatabaseConfiguration( this IConfigurationBuilder builder )
		{
			builder.Add( new DatabaseConfigurationSource( builder.Build() ) ) ;
			return builder ;
		}
	}
}
