/*
 * Builds a broker connection string from the AppSettings section named by settingName; the user
 * name, password and virtual host are decrypted first.
 */
using BRIVOVIO.Common.Helpers;

namespace BRIVOVIO.Common.Infrastructure
{
    public class MQHelper
    {
        /// <summary>
        /// 获取mq连接conn字符串 加密版本
        /// {
        ///  "Ip": "",
        ///  "UserName": "",
        ///  "Password": "",
        ///  "VirtualHost": ""
        /// }
        /// </summary>
        /// <param name="settingName"></param>
        /// <returns></returns>
        public static string GetMQConn(string settingName)
        {
            string host = AppSettingHelper.App("AppSettings", settingName, "HostName");
            string port = AppSettingHelper.App("AppSettings", settingName, "Port");
            string userName = AppSettingHelper.App("AppSettings", settingName, "UserName", isDecrypt: true);
            string passWord = AppSettingHelper.App("AppSettings", settingName, "Password", isDecrypt: true);
            string vHost = AppSettingHelper.App("AppSettings", settingName, "VirtualHost", isDecrypt: true);

            // The port joins the host with a colon only when set: host "mq" and port "1234" give
            // "host=mq:1234;...", and without a port the host stands alone.
            if (!string.IsNullOrEmpty(port)) 
            { 
                port = ":" + port;
            }
                

            // Null settings become empty text in string.Format.
            return string.Format("host={0}{1};virtualHost={2};username={3};password={4}", host, port, vHost, userName, passWord);
        }
    }
}
