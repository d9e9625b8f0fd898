using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Xunit;
using Z.Expressions;

public class LinqTests
{
    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    private static readonly List<Person> People = new List<Person>
    {
        new Person { Name = "Zoe", Age = 41 },
        new Person { Name = "Al", Age = 25 },
        new Person { Name = "Bo", Age = 35 }
    };

    [Fact]
    public void WhereAndOrderByOverAList()
    {
        var result = (IEnumerable<Person>)EvalLinq.Execute("{1}.Where(x => x.Age > 30).OrderBy(x => x.Name)", false, null, People);
        Assert.Equal(new[] { "Bo", "Zoe" }, result.Select(x => x.Name));
    }

    [Fact]
    public void WhereAndOrderByOverAQueryable()
    {
        var result = EvalLinq.Execute("{1}.Where(x => x.Age > 30).OrderBy(x => x.Name)", true, null, People.AsQueryable());
        Assert.IsAssignableFrom<IQueryable<Person>>(result);
        Assert.Equal(new[] { "Bo", "Zoe" }, ((IQueryable<Person>)result).Select(x => x.Name));
    }

    [Fact]
    public void LambdaTextGivenAsAnExpression()
    {
        Expression<Func<Person, string>> predicate = x => "x.Age < 40";
        var result = (IEnumerable<Person>)EvalLinq.Execute("{1}.Where({expression})", false, predicate, People);
        Assert.Equal(new[] { "Al", "Bo" }, result.Select(x => x.Name).OrderBy(x => x));
    }

    [Fact]
    public void ParametersOfTheQuery()
    {
        var result = (IEnumerable<Person>)EvalLinq.Execute("{1}.Where(x => x.Age > MinAge)", false, null, new { MinAge = 30 }, People);
        Assert.Equal(2, result.Count());
    }
}
