/*
 * Defines AutoMapper mappings from four audit record types to their view models, exposing enum
 * actions as both a numeric id and a name.
 */
using System.Collections.Generic;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Audit;

namespace ZaldeTec.Automapper;

public sealed class ApiAuditProfile : Profile
{
    public ApiAuditProfile()
    {
        // Security records keep ChangedParameters as the raw string and also parse it from JSON
        // into a list of parameter records, and they get fixed vendor and product labels; invalid
        // JSON makes the deserializer throw during mapping.
        CreateMap<SecurityAuditRecord, SecurityAuditViewModel>()
            .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
            .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()))
            .ForMember(x => x.ParametersString, m => m.MapFrom(x => x.ChangedParameters))
            .ForMember(x => x.ImportanceLevel, m => m.MapFrom(x => x.ImportanceLevel.ToString()))
            .ForMember(x => x.Vendor, m => m.MapFrom(x => "Example Vendor"))
            .ForMember(x => x.Product, m => m.MapFrom(x => "ZALDETEC"))
            .ForMember(x => x.Parameters, m =>
                m.MapFrom(x => JsonSerializer.Deserialize<List<ChangedParameterRecord>>(x.ChangedParameters, new JsonSerializerOptions())));
        CreateMap<EventAuditRecord, EventAuditViewModel>()
            .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
            .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()));
        CreateMap<ApiAuditRecord, ApiAuditViewModel>()
            .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
            .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()));
        // SessionTime is the seconds from ActionTime to ExitTime, so a 90-second gap gives 90.0;
        // it stays null while ExitTime is unset.
        CreateMap<AuditRecord, AuditViewModel>()
            .ForMember(x => x.SessionTime, m => m.MapFrom(s => (s.ExitTime.HasValue) ? (s.ExitTime.Value - s.ActionTime).TotalSeconds : (double?)null));
    }
}
