/*
 * Both holders pick a bulk operation's connection in priority order: a supplied connection, then a
 * factory, then the context's connection string. They differ only in which factory method builds
 * the string-based connection. OwnsConnection is set only when the constructor opened the
 * connection itself.
 */
using GarbeNia;
using System.Data;
using System.Data.Common;

namespace Z.EntityFramework.Extensions;

internal class BulkConnectionOpener : ConnectionHolder {
public BulkConnectionOpener(GarbeNia.BulkOperation i) {
	// A supplied connection is used as is and never marked as owned.
	if (i.Connection != null)
		Connection = i.Connection;
		else if (i.ConnectionFactory != null) {
	Connection = i.ConnectionFactory();
	
	{;if (Connection.State == System.Data.ConnectionState.Open) {
		}
		else {
		Connection.Open();
	// A factory connection that arrives already open stays unowned.
	OwnsConnection = true;}}}
		else if (!string.IsNullOrEmpty(i.Context.ConnectionString)) {
		// Reached only without a connection or factory; this connection is always opened and
		// owned.
		Connection = ConnectionFactory.CreateSqliteConnection();
		Connection.ConnectionString = i.Context.ConnectionString;
		Connection.Open();
		OwnsConnection = true;
		}
}}

internal class BulkConnectionResolver : ConnectionHolder {
public BulkConnectionResolver(GarbeNia.BulkOperation i) {
	if (i.Connection != null)
		Connection = i.Connection;
		else if (i.ConnectionFactory != null) {
	Connection = i.ConnectionFactory();
	
	{;if (Connection.State == System.Data.ConnectionState.Open) {
		}
		else {
		Connection.Open();
	OwnsConnection = true;}}}
		else if (!string.IsNullOrEmpty(i.Context.ConnectionString)) {
		Connection = ConnectionFactory.CreateSQLiteConnection();
		Connection.ConnectionString = i.Context.ConnectionString;
		Connection.Open();
		OwnsConnection = true;
		}
}}
