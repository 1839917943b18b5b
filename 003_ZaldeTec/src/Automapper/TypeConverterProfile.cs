using System.Text.Json.Nodes;
using AutoMapper;
using ZaldeTec.Automapper.Converters;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Automapper;

public sealed class TypeConverterProfile : Profile
{
    /// <summary>
    /// Any profile that maps one of these types to a string member uses these maps, so all three
    /// produce JsonStringTypeConverter output.
    /// </summary>
    public TypeConverterProfile()
    {
        // From JsonObject to String
        CreateMap<JsonObject, string>().ConvertUsing(new JsonStringTypeConverter());
        // From DataConfigAdditional to String
        CreateMap<DataConfigAdditional, string>().ConvertUsing(new JsonStringTypeConverter());
        // From Dictionary<string, DataConfig> to String
        CreateMap<Dictionary<string, DataConfig>, string>()
            .ConvertUsing(new JsonStringTypeConverter());
    }
}
