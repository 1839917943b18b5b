using System.Diagnostics.CodeAnalysis;

namespace ZaldeTec.Core.Infrastructure.Helpers.Collections;

/// <summary>
/// Wraps delegates as an IEqualityComparer. Without getHashFunc, items the predicate calls equal
/// must also share default hash codes, or hashed collections will miss them.
/// </summary>
public sealed class LightEqualityComparer<T> : IEqualityComparer<T>
{
    private readonly Func<T?, T?, bool> _predicate;
    private readonly Func<T?, int>? _getHashFunc;

    /// <param name="predicate">Equals(T, T) predicate</param>
    /// <exception cref="ArgumentNullException">predicate</exception>
    public LightEqualityComparer(Func<T?, T?, bool> predicate)
    {
        _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
    }

    /// constructor with getHashFunc param.
    /// Caution! You should prevent nulls if you use this ctor. 
    /// <example>For example, use x => x.GetHashCode() if you are implementing IEqualityComparer of string.</example>
    /// <exception cref = "ArgumentNullException" >predicate</exception>
    public LightEqualityComparer(Func<T?, T?, bool> predicate, Func<T?, int>? getHashFunc) : this(predicate)
    {
        // A null getHashFunc behaves like the single-argument constructor.
        _getHashFunc = getHashFunc;
    }

    public bool Equals(T? x, T? y) => _predicate(x, y);

    public int GetHashCode([DisallowNull] T obj)
    {
        if (_getHashFunc != null) return _getHashFunc(obj);
        // The fallback throws NullReferenceException for a null obj.
        return obj!.GetHashCode();
    }

}

public static class LightEqualityComparer
{
    public static LightEqualityComparer<T> Create<T>(Func<T?, T?, bool> predicate)
    {
        return new LightEqualityComparer<T>(predicate);
    }

    public static LightEqualityComparer<T> Create<T>(Func<T?, T?, bool> predicate, Func<T?, int> getHashFunc)
    {
        return new LightEqualityComparer<T>(predicate, getHashFunc);
    }
}
