/*
 * Exposes one shared CurrentDomain instance, created when the type's static fields are
 * initialized.
 */
namespace Z
{
    public class AppDomain
    {
        public AppDomain()
        {
        }
        public static CurrentDomain CurrentDomain = new CurrentDomain();
    }
}
