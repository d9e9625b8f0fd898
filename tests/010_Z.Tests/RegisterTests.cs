using System;
using System.Collections.Generic;
using Xunit;
using Z.Expressions;
using Z.Expressions.Compiler.Shared;

public static class P010Helpers
{
    public static int Twice(int value) => value * 2;

    public static int Thrice(this int value) => value * 3;

    public static int Step(int value, int? step = 2) => value + step.Value;
}

public class P010Money
{
    public int Cents;

    public static P010Money op_Addition(P010Money a, P010Money b, string note = null) => new P010Money { Cents = a.Cents + b.Cents };

    public static P010Money op_Multiply(P010Money a, P010Money b, int times = 1) => new P010Money { Cents = a.Cents * b.Cents * times };

    public static P010Money op_Multiply(P010Money a, P010Money b, params int[] times) => null;
}

public static class P010Runner
{
    public static R Run<T, R>(Func<List<T>, R> use) => use(new List<T>());

    public static int Run(Func<int> use) => use();
}

public class P010Bag : List<int>
{
    public void Remove(List<int> items) => RemoveAll(items.Contains);
}

public class P010Reading
{
    public int Value = 1;

    public int ValueText => 2;
}

public class P010Person
{
    public string Name { get; set; }

    public string Greet() => "Hi " + Name;
}

namespace P010Tools
{
    public static class P010Counter
    {
        public static int Twice(int value) => value * 2;

        public static int Thrice(this int value) => value * 3;

        public static int Step(int value) => value + 2;
    }
}

public class RegisterTests
{
    [Fact]
    public void RegisterTypeAndUnregisterType()
    {
        var context = new EvalContext { UseCache = false };
        Assert.False(context.IsRegisteredType(typeof(P010Helpers)));
        Assert.Throws<EvalException>(() => context.Execute("P010Helpers.Twice(4)"));

        context.RegisterType(typeof(P010Helpers));
        Assert.True(context.IsRegisteredType(typeof(P010Helpers)));
        Assert.Equal(8, context.Execute("P010Helpers.Twice(4)"));

        context.UnregisterType(typeof(P010Helpers));
        Assert.False(context.IsRegisteredType(typeof(P010Helpers)));
        Assert.Throws<EvalException>(() => context.Execute("P010Helpers.Twice(4)"));
    }

    [Fact]
    public void RegisterStaticMethodIsCalledWithoutItsType()
    {
        var context = new EvalContext { UseCache = false };
        context.RegisterStaticMethod(typeof(P010Helpers));
        Assert.True(context.IsRegisteredStaticMethod(typeof(P010Helpers).GetMethod("Twice")));
        Assert.Equal(10, context.Execute("Twice(5)"));

        context.UnregisterStaticMethod(typeof(P010Helpers));
        Assert.False(context.IsRegisteredStaticMethod(typeof(P010Helpers).GetMethod("Twice")));
        Assert.Throws<EvalException>(() => context.Execute("Twice(5)"));
    }

    [Fact]
    public void RegisterExtensionMethod()
    {
        var context = new EvalContext { UseCache = false };
        Assert.Throws<EvalException>(() => context.Execute("X.Thrice()", new { X = 4 }));

        context.RegisterExtensionMethod(typeof(P010Helpers));
        Assert.True(context.IsRegisteredExtensionMethod(typeof(P010Helpers)));
        Assert.Equal(12, context.Execute("X.Thrice()", new { X = 4 }));

        context.UnregisterExtensionMethod(typeof(P010Helpers));
        Assert.False(context.IsRegisteredExtensionMethod(typeof(P010Helpers)));
        Assert.Throws<EvalException>(() => context.Execute("X.Thrice()", new { X = 4 }));
    }

    [Fact]
    public void RegisterGlobalVariableAndAlias()
    {
        var context = new EvalContext { UseCache = false };
        context.RegisterGlobalVariable("rate", 2);
        context.RegisterAlias("M", "Math");
        Assert.True(context.IsRegisteredGlobalVariable("rate", 2));
        Assert.True(context.IsRegisteredAlias("M", "Math"));
        Assert.Equal(6, context.Execute("M.Max(rate * 3, 1)"));

        Assert.Throws<Exception>(() => context.RegisterGlobalVariable("rate", 3));

        context.UnregisterGlobalVariable("rate");
        context.UnregisterAlias("M");
        Assert.False(context.IsRegisteredGlobalVariable("rate"));
        Assert.False(context.IsRegisteredAlias("M"));
        Assert.Throws<EvalException>(() => context.Execute("rate * 3"));
        Assert.Throws<EvalException>(() => context.Execute("M.Max(1, 2)"));
    }

    [Fact]
    public void RegisterMemberOpensAMemberInSafeMode()
    {
        var context = new EvalContext { UseCache = false, SafeMode = true };
        var person = new P010Person { Name = "Ann" };
        Assert.Throws<EvalException>(() => context.Execute("p.Greet()", new { p = person }));

        context.RegisterMember(typeof(P010Person).GetMethod("Greet"));
        Assert.True(context.IsRegisteredMember(typeof(P010Person).GetMethod("Greet")));
        Assert.Equal("Hi Ann", context.Execute("p.Greet()", new { p = person }));

        context.UnregisterMember(typeof(P010Person).GetMethod("Greet"));
        Assert.False(context.IsRegisteredMember(typeof(P010Person).GetMethod("Greet")));
        Assert.Throws<EvalException>(() => context.Execute("p.Greet()", new { p = person }));
    }

    [Fact]
    public void UnregisterMemberOfARegisteredTypeClosesOnlyThatMember()
    {
        var context = new EvalContext { UseCache = false, SafeMode = true };
        context.RegisterType(typeof(P010Tools.P010Counter));
        context.UnregisterMember(typeof(P010Tools.P010Counter).GetMethod("Step"));
        Assert.Equal(8, context.Execute("P010Counter.Twice(4)"));
        Assert.Equal(12, context.Execute("X.Thrice()", new { X = 4 }));
        Assert.Throws<EvalException>(() => context.Execute("P010Counter.Step(4)"));
    }

    [Fact]
    public void TheSafeAliasSetLeavesTypeMembersToTheUnsafeSet()
    {
        var safe = new EvalContext { UseCache = false, SafeMode = true };
        safe.UnregisterAll();
        safe.RegisterDefaultAliasSafe();
        Assert.Throws<EvalException>(() => safe.Execute("X.GetType().IsValueType", new { X = 1 }));

        var full = new EvalContext { UseCache = false, SafeMode = true };
        Assert.Equal(true, full.Execute("X.GetType().IsValueType", new { X = 1 }));
    }

    [Fact]
    public void CloneCopiesRegistrationsAndUnregisterAllClearsThem()
    {
        var context = new EvalContext { UseCache = false };
        context.RegisterGlobalVariable("rate", 2);

        var clone = context.Clone();
        Assert.Equal(4, clone.Execute("rate * 2"));
        clone.RegisterGlobalVariable("extra", 1);
        Assert.False(context.IsRegisteredGlobalVariable("extra"));

        clone.UnregisterAll();
        Assert.False(clone.IsRegisteredType(typeof(int)));
        Assert.Throws<EvalException>(() => clone.Execute("rate * 2"));
        Assert.Equal(4, context.Execute("rate * 2"));
    }

    [Fact]
    public void TheCacheGivesEachContextAndRegistrationItsOwnDelegate()
    {
        var first = new EvalContext();
        first.RegisterGlobalVariable("bonus", 1);
        Assert.Equal(2, first.Execute("bonus * 2 + 0"));

        var second = new EvalContext();
        second.RegisterGlobalVariable("bonus", 100);
        Assert.Equal(200, second.Execute("bonus * 2 + 0"));

        second.UnregisterGlobalVariable("bonus");
        Assert.Throws<EvalException>(() => second.Execute("bonus * 2 + 0"));

        Assert.Equal(1, first.Execute("3 ^ 2 + 0"));
        Assert.Equal(9.0, new EvalContext { UseCaretForExponent = true }.Execute("3 ^ 2 + 0"));
    }

    [Fact]
    public void RegisterUsingDirectiveOfANamespaceInSeveralAssemblies()
    {
        var context = new EvalContext();
        context.RegisterUsingDirective("System.Text");
        Assert.True(context.IsRegisteredUsingDirective("System.Text"));
        Assert.Equal(3, context.Execute("new UTF8Encoding().GetByteCount(\"abc\")"));
    }
}
