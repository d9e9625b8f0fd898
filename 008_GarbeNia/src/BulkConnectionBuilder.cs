/// <summary>
/// Takes a bulk operation's connection from, in order, its given connection, its factory, or a new
/// SQLite connection on the context string; with none of these, Connection stays unassigned here.
/// </summary>
internal class BulkConnectionBuilder : DisposableConnection {
    public BulkConnectionBuilder(GarbeNia.BulkOperation i) {
        if (i.Connection != null) {
            Connection = i.Connection;
            return;
        }
        if (i.ConnectionFactory != null) {
            Connection = i.ConnectionFactory.Invoke();
            if (Connection.State != System.Data.ConnectionState.Open) {
                Connection.Open();
                // Marked as owned only when opened here, so a given connection or an already open
                // factory connection is not.
                ownsConnection = true;
            }
            return;
        }
        if (!string.IsNullOrEmpty(i.Context.lhn)) {
            Connection = ConnectionFactory.CreateSqliteConnection();
            Connection.ConnectionString = i.Context.lhn;
            Connection.Open();
            ownsConnection = true;
        }
    }
}
