using System.Collections.Generic;
using System.Data;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>The executor's batch loops over the sources that the jobs hand it.</summary>
    public class ExecutorTests
    {
        [Fact]
        public void A_batched_action_over_a_reader_with_no_row_left_ends_without_error()
        {
            var source = new DataReaderCursor(new DataTable().CreateDataReader());
            source.MoveNext();
            var action = new BulkContext { Kind = ActionKind.Batch, DataSource = source, BatchSize = 10, Actions = new List<BulkContext>() };

            Assert.True(new BulkExecutor().TryExecuteBatched(new List<BulkContext> { action }));
        }
    }
}
