/*
 * Unwraps a NullableUpdateValue into its nullable struct value for AutoMapper; a null wrapper maps
 * to null instead of throwing.
 */
using AutoMapper;
using ZaldeTec.Repositories.RepositoryModel.Common;

namespace ZaldeTec.Automapper.Converters;

public sealed class NullableUpdateValueConverter<T>
    : ITypeConverter<NullableUpdateValue<T>, T?>
    where T : struct
{
    public T? Convert(
        NullableUpdateValue<T> source,
        T? destination,
        ResolutionContext context)
    {
        return source?.Value;
    }
}
