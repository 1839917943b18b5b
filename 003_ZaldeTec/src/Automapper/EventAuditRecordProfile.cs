/*
 * Builds an EventAuditRecord entity from a tuple that holds an audit DTO, the acting user's id and
 * name, and an optional action time. The DTO's nested OperationInformation fields are flattened
 * into columns on the record.
 */
using System;
using AutoMapper;
using ZaldeTec.Audit.DTOs;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Automapper;

public class EventAuditRecordProfile : Profile
{
    public EventAuditRecordProfile()
    {
        // Every populated member is mapped explicitly from a tuple element. Id is ignored, so it
        // stays at the entity's default.
        CreateMap<(EventAuditRecordDto ost, string userId, string userName, DateTime? actionTime), EventAuditRecord>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.Action, opt => opt.MapFrom(ost => ost.ost.Action))
            .ForMember(dest => dest.ActionTime, opt => opt.MapFrom(ost => ost.actionTime ?? DateTime.UtcNow))
            .ForMember(dest => dest.UserId, opt => opt.MapFrom(ost => ost.userId))
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(ost => ost.userName))
            .ForMember(dest => dest.OperationObject, opt => opt.MapFrom(ost => ost.ost.OperationObject))
            .ForMember(dest => dest.OperationObjectName, opt => opt.MapFrom(ost => ost.ost.OperationInformation.OperationObjectName))
            .ForMember(dest => dest.OperationObjectId, opt => opt.MapFrom(ost => ost.ost.OperationInformation.OperationObjectId))
            .ForMember(dest => dest.OperationResult, opt => opt.MapFrom(ost => ost.ost.OperationInformation.OperationResultMessage)) 
            .ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.ost.OperationInformation.AdditionalMessage))
            .ForMember(dest => dest.Id, opt => opt.Ignore());
    }
    
}
