/*
 * Looking up any connection name throws, so no ConnectionZ is ever returned from here.
 */
namespace Z
{
    public class ConnectionStrings
    {
        public ConnectionZ this[string index]
        {
            get
            {
                throw new System.Exception("Oops! not supported for .NET Core...");
            }
        }
    }
}
