using System.Collections.Generic;
using System.Data;
using GarbeNia;
using Xunit;

/// <summary>The executor's batch loops over the sources that the jobs hand it.</summary>
public class ExecutorTests
{
    [Fact]
    public void A_chunked_action_over_a_reader_with_no_row_left_ends_without_error()
    {
        var source = new DataReaderWrapper(new DataTable().CreateDataReader());
        source.MoveNext();
        var action = new BulkBatch { Configuration = BatchOptions.Chunked, Mappings = source, BatchSize = 10, ChildBatches = new List<BulkBatch>() };

        Assert.True(new BulkOperationExecutor().TryExecuteInBatches(new List<BulkBatch> { action }));
    }
}
