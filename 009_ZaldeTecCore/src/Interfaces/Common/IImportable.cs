using AutoMapper;

namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents an interface for importing objects of a specific type.
/// </summary>
/// <typeparam name="T">The type of objects to be imported.</typeparam>
public interface IImportable<T>
{
    /// <summary>
    /// Imports an object of type T using the provided mapper.
    /// </summary>
    /// <param name="mapper">The mapper used for mapping objects.</param>
    /// <returns>The imported object of type T.</returns>
    T Import(IMapper mapper);
}
