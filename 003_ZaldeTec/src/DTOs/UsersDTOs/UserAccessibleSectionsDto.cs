/*
 * Lists one integer per application section (Admin, Data, Directories, Cpm) describing the user's
 * access to it.
 */
using ZaldeTec.Core.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.DTOs.UsersDTOs
{
    public sealed class UserAccessibleSectionsDto
    {
        /// <summary>
        /// With WhenWritingDefault, System.Text.Json leaves out any property equal to 0. For
        /// example, Admin = 0 and Data = 2 serialize to just {"Data":2}.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Admin { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Data { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Directories { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Cpm { get; set; }
    }
}
