/*
 * Generic record of one background process run. It holds the job id, owner, type, start and
 * optional end times, a message and a status. It pairs these with a type-specific parameters
 * object, which must implement IBackgroundProcessParametersDto.
 */
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;

namespace ZaldeTec.DTOs.BackgroundProcessDTOs;

public class BackgroundProcessDto<TParams> : IBackgroundProcessDto where TParams : IBackgroundProcessParametersDto
{
    public int    Id    { get; set; }
    public string JobId { get; set; }

    public string                 OwnerId          { get; set; }
    public BackgroundProcessType        Type             { get; set; }
    public DateTime               DateTimeStart    { get; set; }
    public DateTime?              DateTimeEnd      { get; set; }
    public TParams                Parameters       { get; set; }
    public string                 Message          { get; set; }
    /// <summary>
    /// New instances start in Processing status, and DateTimeEnd stays null until it is set.
    /// </summary>
    public BackgroundProcessStatus Status           { get; set; } = BackgroundProcessStatus.Processing;
}
