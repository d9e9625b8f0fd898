/*
 * Registers the CAP event bus with RabbitMQ transport and SQL Server storage, but only when the
 * decrypted AppSettings:CAP:Connection setting is non-empty; otherwise CAP is not registered at
 * all. That same connection string is CAP's SQL Server storage. The broker host, port, user name,
 * password and virtual host come from AppSettings:RabbitMQ, and the last three are decrypted
 * before use.
 */
using DotNetCore.CAP;
using BRIVOVIO.Common.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BRIVOVIO.Common.Infrastructure
{
    public static class CapMqExtensions
    {
        /// <summary>
        /// CAP MQ配置
        /// </summary>
        /// <param name="services"></param>
        public static void AddCapMQ(this IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            var capConn = AppSettingHelper.App("AppSettings", "CAP", "Connection", isDecrypt: true);
            if (!string.IsNullOrEmpty(capConn))
            {
                services.AddCap(x =>
                {
                    //连接RabbitMQ
                    x.UseRabbitMQ(rabbitMQOption =>
                    {
                        rabbitMQOption.HostName = AppSettingHelper.App("AppSettings", "RabbitMQ", "HostName");
                        var port= AppSettingHelper.App("AppSettings", "RabbitMQ", "Port");
                        // Port is optional: when the setting is empty the RabbitMQ option keeps
                        // its own default, and non-numeric text makes Convert.ToInt32 throw
                        // FormatException.
                        if (!string.IsNullOrEmpty(port))
                        {
                            rabbitMQOption.Port = Convert.ToInt32(port);
                        }
                        rabbitMQOption.UserName = AppSettingHelper.App("AppSettings", "RabbitMQ", "UserName",isDecrypt: true);
                        rabbitMQOption.Password = AppSettingHelper.App("AppSettings", "RabbitMQ", "Password", isDecrypt: true);
                        rabbitMQOption.VirtualHost = AppSettingHelper.App("AppSettings", "RabbitMQ", "VirtualHost", isDecrypt: true);
                    });
                    //存储在SqlServer中
                    x.UseSqlServer(SqlOption =>
                    {
                        SqlOption.ConnectionString = capConn;
                        SqlOption.UseSqlServer2008();
                    });
                });
            }
        }
    }
}
