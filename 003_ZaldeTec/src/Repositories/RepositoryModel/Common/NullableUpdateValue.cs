namespace ZaldeTec.Repositories.RepositoryModel.Common;

/// <summary>
/// A value for a partial update. A member left null is not written; a wrapper is written, even
/// when the value it holds is null, which clears the column.
/// </summary>
public sealed class NullableUpdateValue<T>
    where T : struct
{
    public NullableUpdateValue(T? value)
    {
        Value = value;
    }

    public T? Value { get; }
}
