/*
 * Shared shape of background process records: identifier, process type, status, start time, and an
 * end time that is nullable.
 */
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using System;

namespace ZaldeTec.DTOs.BackgroundProcessesDTOs;

public interface IBackgroundProcessDto
{
    int Id { get; set; }
    BackgroundProcessType Type { get; set; }
    DateTime DateTimeStart { get; set; }
    DateTime? DateTimeEnd { get; set; }
    BackgroundProcessStatus Status { get; set; }
}
