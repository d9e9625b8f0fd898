/*
 * Stores a table hint for entity type T, either as raw text or as SQL Server flags. The key
 * combines the type, the hint and the flags, so different hints on the same type register as
 * separate actions.
 */
using System;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Plus;

public abstract class TableHintBuilder : BaseQueryHookAction
{
    private string hint = null!;
    private SqlServerTableHintFlags sqlServerTableHint;

    public string Hint { get => hint; set => hint = value; }
    public SqlServerTableHintFlags SqlServerTableHint { get => sqlServerTableHint; set => sqlServerTableHint = value; }
}

public class TableHintBuilder<T> : TableHintBuilder
{
    public override string GetKey() => $"TableHint;{typeof(T)};{Hint};{SqlServerTableHint}";

    public override bool IsOf(Type type) => type.IsAssignableFrom(typeof(T));
}
