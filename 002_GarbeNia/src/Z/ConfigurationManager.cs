/*
 * AppSettings has no initializer and is null until assigned; ConnectionStrings starts out with an
 * instance.
 */
namespace Z
{
    public static class ConfigurationManager
    {
        public static AppSetting AppSettings;
        public static ConnectionStrings ConnectionStrings = new ConnectionStrings();
    }
}
