using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;

public class TokenizeTests
{
    [Fact]
    public void TokensWithKindsAndPositions()
    {
        var tokens = new EvalContext().Tokenize("total >= 12.5 // note\n&& name == \"a b\"");
        Assert.Equal(new[] { "total", ">=", "12.5", "&&", "name", "==", "a b" }, tokens.Select(x => x.Value));
        Assert.Equal(new[] { SyntaxKind.Literal, SyntaxKind.GreaterThanOrEqualExpression, SyntaxKind.Real, SyntaxKind.LogicalAndExpression, SyntaxKind.Literal, SyntaxKind.EqualsExpression, SyntaxKind.String },
            tokens.Select(x => x.Kind));
        Assert.Equal(new[] { 0, 6, 9, 22, 25, 30, 33 }, tokens.Select(x => x.startPosition));
    }

    [Fact]
    public void ForceCharAsStringMakesCharsStrings()
    {
        Assert.Equal(SyntaxKind.Char, new EvalContext().Tokenize("'a'").Single().Kind);
        Assert.Equal(SyntaxKind.String, new EvalContext { ForceCharAsString = true }.Tokenize("'a'").Single().Kind);
    }
}

public class VariableNameTests
{
    [Fact]
    public void InvalidNamesAreReplacedOutsideStrings()
    {
        var types = new Dictionary<string, Type> { { "first name", typeof(string) }, { "ok", typeof(int) } };
        var code = "first name + \" first name \" + ok";
        var aliases = new Dictionary<string, string>();

        VariableNameHelper.ResolveInvalidVariableName(types, ref code, ref aliases, new Z.Expressions.CodeAnalysis.CSharp.SyntaxParserOptions());

        var generated = aliases.Single().Key;
        Assert.Equal("first name", aliases[generated]);
        Assert.Equal(generated + " + \" first name \" + ok", code);
        Assert.True(types.ContainsKey(generated) && types.ContainsKey("ok") && !types.ContainsKey("first name"));
    }

    [Fact]
    public void ValuesUnderInvalidNamesCanBeUsed()
    {
        var values = new Dictionary<string, object> { { "first name", "Ann" }, { "2nd", 2 } };
        Assert.Equal("Ann2", new EvalContext().Execute<string>("first name + 2nd", values));
    }
}
