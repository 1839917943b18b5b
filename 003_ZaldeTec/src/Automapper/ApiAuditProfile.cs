/*
 * Registers AutoMapper mappings from four audit database entities to their view models. Each
 * Action enum is exposed both as its numeric value and as its name, the security mapping also
 * parses its stored parameter JSON into a list, and the general mapping derives a session length.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Audit;

namespace ZaldeTec.Automapper
{
    public sealed class ApiAuditProfile : Profile
    {
        public ApiAuditProfile()
        {
            // ChangedParameters is copied raw into ParametersString and is also deserialized into
            // Parameters, so invalid JSON makes the deserializer throw during mapping.
            CreateMap<SecurityAuditRecord, SecurityAuditViewModel>()
                .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
                .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()))
                .ForMember(x => x.ParametersString, m => m.MapFrom(x => x.ChangedParameters))
                .ForMember(x => x.ImportanceLevel, m => m.MapFrom(x => x.ImportanceLevel.ToString()))
                .ForMember(x => x.Vendor, m => m.MapFrom(x => "Northwind Automation"))
                .ForMember(x => x.Product, m => m.MapFrom(x => "Northwind Analytics"))
                .ForMember(x => x.Parameters,
                    m => m.MapFrom(x =>
                        JsonSerializer.Deserialize<List<ChangedParameterRecord>>(x.ChangedParameters,
                            new JsonSerializerOptions())));


            CreateMap<EventAuditRecord, EventAuditViewModel>()
                .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
                .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()));
            CreateMap<ApiAuditRecord, ApiAuditViewModel>()
                .ForMember(x => x.ActionId, m => m.MapFrom(x => (int)x.Action))
                .ForMember(x => x.Action, m => m.MapFrom(x => x.Action.ToString()));
            // SessionTime is whole seconds rounded up; for example, an exit 10.2 seconds after
            // ActionTime gives 11. Without an ExitTime it stays null.
            CreateMap<AuditRecord, AuditViewModel>().ForMember(x => x.SessionTime,
                m => m.MapFrom(s => s.ExitTime.HasValue ? (int?)Math.Ceiling((s.ExitTime.Value - s.ActionTime).TotalSeconds) : new int?()));
        }
    }
}
