namespace GarbeNia
{
    /// <summary>
    /// A data reader that reads and writes its values itself, by accessor, instead of by ordinal.
    /// </summary>
    internal interface IBulkValueSource
    {
        object GetValue(Accessor accessor);

        void SetValue(int position, Accessor accessor, object value);

        object GetItem(int position);

        /// <summary>Converts the values of the given mapped columns in place before they are written.</summary>
        void ConvertColumns(List<ColumnMapping2> columns);
    }
}
