/*
 * Lists the states a DataRow can report; Added is the default value.
 */
namespace System.Data
{
    public enum DataRowState
    {
        Added,
        Modified,
        Deleted,
        Removed
    }
}
