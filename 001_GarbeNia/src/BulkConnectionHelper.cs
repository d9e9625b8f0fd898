/*
 * Returns the connection from ConnectionFactory.UnwrapInnerConnection and does nothing else.
 */
using System.Data.Common;

internal static class BulkConnectionHelper {
	public static DbConnection GetConnection(DbConnection connection) {
		return ConnectionFactory.UnwrapInnerConnection(connection);
	}
}
