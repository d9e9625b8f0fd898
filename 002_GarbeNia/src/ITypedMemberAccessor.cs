/// <summary>
/// Declares typed reads and writes returning or taking T, marked new to hide any same-named
/// Accessor members; each operation comes with no extra arguments, a params array or an enumerable
/// of parameter values, with or without a target object.
/// </summary>
internal interface ITypedMemberAccessor<T> : Accessor
{
    new T GetValue();
    new T GetValue(params object[] parameterValues);
    new T GetValue(IEnumerable<object> parameterValues);
    new T GetValue(object obj);
    new T GetValue(object obj, params object[] parameterValues);
    new T GetValue(object obj, IEnumerable<object> parameterValues);

    void SetValue(T value);
    void SetValue(T value, params object[] parameterValues);
    void SetValue(T value, IEnumerable<object> parameterValues);
    void SetValue(object obj, T value);
    void SetValue(object obj, T value, params object[] parameterValues);
    void SetValue(object obj, T value, IEnumerable<object> parameterValues);
}
