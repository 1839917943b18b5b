/*
 * Unwraps a NullableUpdateValue into a plain nullable struct by taking its Value; a null wrapper
 * gives null, and the existing destination is ignored.
 */
using AutoMapper;
using ZaldeTec.Repositories.RepositoryModel.Common;

namespace ZaldeTec.Automapper.Converters;

public sealed class NullableUpdateValueConverter<T> : ITypeConverter<NullableUpdateValue<T>, Nullable<T>> where T : struct
{
    public T? Convert(NullableUpdateValue<T>? source, T? destination, ResolutionContext context)
    {
        return source?.Value;
    }
}
