using System;
using System.Data.Entity;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;

/// <summary>
/// The state machine of AsyncFieldLoader.ExecuteBatchSaveAsync: it awaits the batched save and
/// completes its task with the number of rows written (state -1 start, 0 awaiting, -2 done).
/// </summary>
internal struct AsyncBatchSaveStateMachine : IAsyncStateMachine
{
    public int State;
    public AsyncTaskMethodBuilder<int> TaskBuilder;
    public DbContext Context;
    public Action<BatchSaveChangesOptions> OptionsAction;
    public CancellationToken CancelToken;
    public AsyncFieldLoader Owner;
    private ConfiguredTaskAwaitable<int>.ConfiguredTaskAwaiter awaiter;

    public void MoveNext()
    {
        int result;
        try
        {
            if (State != 0)
            {
                awaiter = Owner.BatchSaveChangesAsyncInternal(Context, OptionsAction, CancelToken).ConfigureAwait(false).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    State = 0;
                    TaskBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                }
            }

            result = awaiter.GetResult();
        }
        catch (Exception exception)
        {
            State = -2;
            TaskBuilder.SetException(exception);
            return;
        }

        State = -2;
        TaskBuilder.SetResult(result);
    }

    public void SetStateMachine(IAsyncStateMachine stateMachine)
    {
        TaskBuilder.SetStateMachine(stateMachine);
    }
}
