using System;
using System.Collections.Generic;
using Xunit;
using Xunit.Abstractions;
using Z.Expressions;

public class SmokeTests
{
    private readonly ITestOutputHelper output;
    public SmokeTests(ITestOutputHelper output) { this.output = output; }

    [Theory]
    [InlineData("1 + 2 * 3")]
    [InlineData("{0} + {1} * 2")]
    [InlineData("Math.Max(3, 4)")]
    [InlineData("\"abc\".ToUpper()")]
    [InlineData("new List<int> { 3, 1, 2 }.Where(x => x > 1).OrderBy(x => x).ToList()")]
    [InlineData("var x = 5; x > 3 ? \"big\" : \"small\"")]
    [InlineData("(int)3.7")]
    public void Run(string code)
    {
        try
        {
            var context = new EvalContext();
            var r = context.Execute(code, 1, 3);
            output.WriteLine(code + " => " + (r is System.Collections.IEnumerable e && !(r is string) ? string.Join(",", System.Linq.Enumerable.Cast<object>(e)) : r));
        }
        catch (Exception ex)
        {
            output.WriteLine(code + " !! " + ex);
            throw;
        }
    }
}
