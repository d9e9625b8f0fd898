using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Xunit;
using Z.Expressions;
using Z.Expressions.Compiler.Shared;

public class EvaluateTests
{
    [Fact]
    public void PositionalValues()
    {
        Assert.Equal(7, new EvalContext().Execute<int>("{0} + {1} * 2", 1, 3));
    }

    [Fact]
    public void MembersOfAnObjectAreVariables()
    {
        Assert.Equal(7, new EvalContext().Execute<int>("X + Y * 2", new { X = 1, Y = 3 }));
    }

    [Fact]
    public void AMemberIsFoundByItsWholeName()
    {
        Assert.Equal(1, new EvalContext().Execute<int>("R.Value", new { R = new P010Reading() }));
        Assert.ThrowsAny<Exception>(() => new EvalContext().Execute("R.Val", new { R = new P010Reading() }));
    }

    [Fact]
    public void EntriesOfADictionaryAreVariables()
    {
        var values = new Dictionary<string, object> { { "X", 1 }, { "Y", 3 } };
        Assert.Equal(7, new EvalContext().Execute<int>("X + Y * 2", values));
    }

    [Fact]
    public void MethodsStringsLinqAndLambdas()
    {
        var result = new EvalContext().Execute<string>("Name.ToUpper() + \":\" + Items.Where(x => x > 1).Select(x => x * 10).Sum()", new { Name = "ann", Items = new List<int> { 1, 2, 3 } });
        Assert.Equal("ANN:50", result);
        Assert.Equal("3", new EvalContext().Execute<string>("$\"{ \"a\\tb\".Length }\""));
        Assert.Equal("13:45", new EvalContext().Execute<string>("$\"{D:HH:mm}\"", new { D = new DateTime(2020, 1, 1, 13, 45, 0) }));
        Assert.Equal("02 01 2020", new EvalContext().Execute<string>("$\"{D:dd MM yyyy}\"", new { D = new DateTime(2020, 1, 2) }));
        Assert.Equal("x\n\ny", new EvalContext().Execute<string>("\"\"\"\n    x\n\n    y\n    \"\"\""));
    }

    [Fact]
    public void PostfixIncrementOfADynamicMemberOrVariableStoresTheNewValue()
    {
        dynamic values = new ExpandoObject();
        values.Inner = new ExpandoObject();
        values.Inner.Count = 1;
        Assert.Equal(1, new EvalContext().Execute("Values.Inner.Count++", new { Values = (object)values }));
        Assert.Equal(2, (int)values.Inner.Count);
        Assert.Equal(2, new EvalContext().Execute("dynamic x = 1; x++; return x;"));
        Assert.Equal(1, new EvalContext().Execute("dynamic x = 1; return x++;"));
    }

    [Fact]
    public void PostfixIncrementAndDecrementOfAByteReturnTheValueBeforeTheChange()
    {
        Assert.Equal(255, new EvalContext().Execute<int>("byte b = 255; return b++;"));
        Assert.Equal(0, new EvalContext().Execute<int>("byte b = 0; return b--;"));
    }

    [Fact]
    public void CastsAndTernary()
    {
        Assert.Equal(12, new EvalContext().Execute<int>("(int)Price > 10 ? (int)Price : 0", new { Price = 12.7m }));
        Assert.Equal("small", new EvalContext().Execute<string>("(long)Price > 100 ? \"big\" : \"small\"", new { Price = 12.7m }));
    }

    [Fact]
    public void ObjectInitializers()
    {
        Assert.Equal("a", new EvalContext().Execute<string>("new System.Text.StringBuilder(\"ab\") { Length = 1 }.ToString()"));
        Assert.Equal(1L, new EvalContext().Execute<long>("var stream = new System.IO.MemoryStream { Capacity = 10, Position = 1 }; return stream.Position;"));
    }

    [Fact]
    public void StatementsLoopsAndReturn()
    {
        var code = "var total = 0; foreach (var item in Items) { if (item == 2) continue; total += item; } return total;";
        Assert.Equal(4, new EvalContext().Execute<int>(code, new { Items = new[] { 1, 2, 3 } }));
        Assert.Equal("two", new EvalContext().Execute<string>("switch (X) { case 1: return \"one\"; case 2: return \"two\"; default: return \"many\"; }", new { X = 2 }));
        Assert.Null(new EvalContext().Execute<string>("Items.Clear()", new { Items = new List<int> { 1 } }));
    }

    [Fact]
    public void CollectionPlusCollectionAddsTheItems()
    {
        var bag = new P010Bag { 1 };
        new EvalContext { AllowAddSubtractOperatorToCollection = true }.Execute("Bag + Items", new { Bag = bag, Items = new List<int> { 1, 2 } });
        Assert.Equal(new[] { 1, 1, 2 }, bag);
    }

    [Fact]
    public void OperatorPrecedenceAndNumberTypes()
    {
        var context = new EvalContext();
        Assert.Equal(-3, context.Execute<int>("2 - 3 * 4 / 2 + 1"));
        Assert.Equal(3L, context.Execute("Math.Max(X, 3L)", new { X = 2 }));
        Assert.Equal(2.5, context.Execute("5 / 2.0"));
        Assert.Equal(7u, context.Execute("7u"));
        Assert.Equal(4000000097u, context.Execute("4000000000u + 'a'"));
        Assert.Equal(513.0, context.Execute("2 ^^ 3 ^^ 2 + 1"));
        Assert.Equal(DayOfWeek.Tuesday, context.Execute("X + 1", new { X = DayOfWeek.Monday }));
        Assert.Equal(true, context.Execute("1 < 2 && !(3 >= 4) || false"));
    }

    [Fact]
    public void CheckedAdditionWithAnObjectOperand()
    {
        Assert.Equal(3, new EvalContext().Execute("checked(X + 1)", new { X = (object)2 }));
        Assert.Throws<OverflowException>(() => new EvalContext().Execute("checked(X + 1)", new { X = (object)int.MaxValue }));
    }

    [Fact]
    public void AlternativeExclusiveOrAssignmentAssigns()
    {
        Assert.Equal(6, new EvalContext().Execute<int>("var x = 5; x ^|= 3; return x;"));
    }

    [Fact]
    public void OmittedOptionalNullableArgumentTakesItsDefault()
    {
        var context = new EvalContext();
        context.RegisterType(typeof(P010Helpers));
        Assert.Equal(3, context.Execute<int>("P010Helpers.Step(1)"));
    }

    [Fact]
    public void OperatorMethodWithOmittedOptionalArgumentTakesItsDefault()
    {
        var values = new { A = new P010Money { Cents = 3 }, B = new P010Money { Cents = 4 } };
        Assert.Equal(7, new EvalContext().Execute<P010Money>("A + B", values).Cents);
        Assert.Equal(12, new EvalContext().Execute<P010Money>("A * B", values).Cents);
    }

    [Fact]
    public void OverloadWithAListLambdaParameterOfAnUninferredTypeIsPassedOver()
    {
        var context = new EvalContext();
        context.RegisterType(typeof(P010Runner));
        Assert.Equal(7, context.Execute<int>("P010Runner.Run(() => 7)"));
    }

    [Fact]
    public void NamedArgumentsPickAmongOverloads()
    {
        Assert.Equal(5, new EvalContext().Execute<int>("Math.Max(val1: 3, val2: 5)"));
    }

    [Fact]
    public void TextThatDoesNotParseIsAnEvalException()
    {
        var ex = Assert.Throws<EvalException>(() => new EvalContext().Execute("1 + (2"));
        Assert.Contains("position", ex.Message);
    }

    [Fact]
    public void UnknownNameIsAnEvalException()
    {
        var ex = Assert.Throws<EvalException>(() => new EvalContext().Execute("unknownName + 1"));
        Assert.Contains("unknownName", ex.Message);
        Assert.Throws<EvalException>(() => new EvalContext().Execute("new List<UnknownType[]>()"));
        Assert.Throws<EvalException>(() => new EvalContext { DisableDynamicResolution = true }.Execute("X.UnknownMethod()", new { X = (object)1 }));
    }

    [Fact]
    public void WrongArgumentTypeIsAnEvalException()
    {
        var ex = Assert.Throws<EvalException>(() => new EvalContext().Execute("Math.Abs(\"text\")"));
        Assert.Contains("No applicable member", ex.Message);
    }

    [Fact]
    public void LogicalAndOfUnrelatedTypesNamesTheOperator()
    {
        var ex = Assert.ThrowsAny<Exception>(() => new EvalContext().Execute("P && L", new { P = new P010Person(), L = new List<int>() }));
        Assert.Contains("AndAlso", ex.Message);
    }

    [Fact]
    public void TheTrialCountsAsOver()
    {
        Assert.True(TrialExpiryChecker.IsTrialExpired());
    }
}
