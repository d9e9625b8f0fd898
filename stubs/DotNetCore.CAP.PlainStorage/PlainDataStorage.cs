// Stand-in behind the plain SqlServer add-on of CAP (not served): a storage that keeps
// no message. A stored message is handed back to CAP to be sent at once; since nothing is kept,
// there is never a message to retry, schedule, expire or delete, and no lock held by another.
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DotNetCore.CAP.Persistence
{
    public class PlainDataStorage : IDataStorage
    {
        private readonly ISerializer serializer;

        public PlainDataStorage(ISerializer serializer)
        {
            this.serializer = serializer;
        }

        public Task<bool> AcquireLockAsync(string key, TimeSpan ttl, string instance, CancellationToken token = default)
        {
            return Task.FromResult(true);
        }

        public Task ReleaseLockAsync(string key, string instance, CancellationToken token = default)
        {
            return Task.CompletedTask;
        }

        public Task RenewLockAsync(string key, TimeSpan ttl, string instance, CancellationToken token = default)
        {
            return Task.CompletedTask;
        }

        public Task ChangePublishStateToDelayedAsync(string[] ids)
        {
            return Task.CompletedTask;
        }

        public Task ChangePublishStateAsync(MediumMessage message, StatusName state, object transaction = null)
        {
            return Task.CompletedTask;
        }

        public Task ChangeReceiveStateAsync(MediumMessage message, StatusName state)
        {
            return Task.CompletedTask;
        }

        public Task<MediumMessage> StoreMessageAsync(string name, Message content, object transaction = null)
        {
            return Task.FromResult(ToMedium(content));
        }

        public Task StoreReceivedExceptionMessageAsync(string name, string group, string content)
        {
            return Task.CompletedTask;
        }

        public Task<MediumMessage> StoreReceivedMessageAsync(string name, string group, Message content)
        {
            return Task.FromResult(ToMedium(content));
        }

        public Task<int> DeleteExpiresAsync(string table, DateTime timeout, int batchCount = 1000, CancellationToken token = default)
        {
            return Task.FromResult(0);
        }

        public Task<IEnumerable<MediumMessage>> GetPublishedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
        {
            return Task.FromResult(Enumerable.Empty<MediumMessage>());
        }

        public Task ScheduleMessagesOfDelayedAsync(Func<object, IEnumerable<MediumMessage>, Task> scheduleTask, CancellationToken token = default)
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<MediumMessage>> GetReceivedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
        {
            return Task.FromResult(Enumerable.Empty<MediumMessage>());
        }

        public Task<int> DeleteReceivedMessageAsync(long id)
        {
            return Task.FromResult(0);
        }

        public Task<int> DeletePublishedMessageAsync(long id)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Only CAP's dashboard asks for this, and it is not used here.
        /// </summary>
        public IMonitoringApi GetMonitoringApi()
        {
            throw new NotSupportedException("The plain CAP storage keeps no message to monitor.");
        }

        private MediumMessage ToMedium(Message content)
        {
            return new MediumMessage
            {
                DbId = content.GetId(),
                Origin = content,
                Content = serializer.Serialize(content),
                Added = DateTime.Now,
                ExpiresAt = null,
                Retries = 0
            };
        }
    }
}
