/*
 * Its string indexer throws an exception for every key, so no value is ever returned.
 */
namespace Z
{
    public class AppSetting
    {
        public string this[string index]
        {
            get
            {
                throw new System.Exception("Oops! not supported for .NET Core...");
            }
        }
    }
}
