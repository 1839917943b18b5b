/*
 * Common shape of background process DTOs: an id, type, status, start time, and a nullable end
 * time.
 */
using ZaldeTec.Models.Enums.BackgroundProcess;
using System;

namespace ZaldeTec.DTOs.BackgroundProcessesDTOs
{
    public interface IBackgroundProcessDto
    {
        int Id { get; set; }

        BackgroundProcessType Type { get; set; }

        DateTime DateTimeStart { get; set; }

        DateTime? DateTimeEnd { get; set; }

        BackgroundProcessStatus Status { get; set; }
    }
}
