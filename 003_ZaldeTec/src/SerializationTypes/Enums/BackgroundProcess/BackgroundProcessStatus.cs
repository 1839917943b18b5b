/*
 * Background process states with explicit values 1 to 9, so reordering members leaves their
 * numbers unchanged.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.SerializationTypes.Enums.BackgroundProcess
{
    public enum BackgroundProcessStatus
    {
        Succeeded = 1,
        Failed = 2,
        Processing = 3,
        Scheduled = 4,
        Deleted = 5,
        Awaiting = 6,
        Absentee = 7,
        Unknown = 8,
        /// <summary>
        /// AutoGenerateField false tells DataAnnotations-aware UI generators to skip Enqueued.
        /// </summary>
        [Display (AutoGenerateField = false)]
        Enqueued = 9
    }
}
