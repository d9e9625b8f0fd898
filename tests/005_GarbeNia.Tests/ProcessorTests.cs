using System.Collections.Generic;
using System.Data;
using Xunit;

/// <summary>The processor's batch loops over the sources that the jobs hand it.</summary>
public class ProcessorTests
{
    [Fact]
    public void A_batched_context_over_a_reader_with_no_row_left_ends_without_error()
    {
        var source = new DataReaderWrapper(new DataTable().CreateDataReader());
        source.MoveNext();
        var first = new BulkOperationContext { Kind = BatchKind.Group, Iterator = source, BatchSize = 10, ChildContexts = new List<BulkOperationContext>() };

        Assert.True(new BulkOperationProcessor().TryExecuteBatched(new List<BulkOperationContext> { first }));
    }
}
