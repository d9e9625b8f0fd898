/*
 * Returns the connection from ConnectionFactory.UnwrapToBaseConnection and does nothing else.
 */
using System.Data.Common;

internal static class EntityConnectionHelper {
	public static DbConnection GetConnection(DbConnection connection) {
		return ConnectionFactory.UnwrapToBaseConnection(connection);
	}
}
