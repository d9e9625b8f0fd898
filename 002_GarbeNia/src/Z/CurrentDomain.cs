/*
 * GetAssemblies throws on every call, so it never returns an array.
 */
namespace Z
{
    public class CurrentDomain
    {
        public System.Reflection.Assembly[] GetAssemblies()
        {
            throw new System.Exception("Oops! GetAssemblies not supported yet");
        }
    }
}
