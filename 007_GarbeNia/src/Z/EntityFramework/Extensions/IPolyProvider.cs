namespace Z.EntityFramework.Extensions
{
    /// <summary>What a store provider allows when several commands are sent as one.</summary>
    public interface IPolyProvider
    {
        /// <summary>Whether one command may hold several statements.</summary>
        bool AllowMultipleStatement { get; }

        /// <summary>The most parameters one command may hold.</summary>
        int MaximumParameter { get; }

        string EscapeTableName(string tableName);

        string EscapeColumnName(string columnName);
    }
}
