/// <summary>
/// Resolves the connection for a bulk operation: the operation's own connection first, then its
/// factory, then a newly opened SQLite connection from the context string; otherwise Connection is
/// not set here.
/// </summary>
internal class BulkConnectionOpener : DisposableConnection {
    public BulkConnectionOpener(GarbeNia.BulkOperation i) {
        if (i.Connection != null) {
            Connection = i.Connection;
            return;
        }
        if (i.ConnectionFactory != null) {
            Connection = i.ConnectionFactory.Invoke();
            if (Connection.State != System.Data.ConnectionState.Open) {
                Connection.Open();
                // Only a factory connection that this code had to open counts as owned.
                ownsConnection = true;
            }
            return;
        }
        if (!string.IsNullOrEmpty(i.Context.lhn)) {
            Connection = ConnectionFactory.CreateSQLiteConnection();
            Connection.ConnectionString = i.Context.lhn;
            Connection.Open();
            ownsConnection = true;
        }
    }
}
