using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class DataWarehouseViewConnectionModeMapper
    {
        public static DatasetCreationRestriction ToDatasetCreationRestriction(DataWarehouseViewConnectionMode connectionMode)
        {
            // Any unlisted mode, including an undefined enum value, maps to None rather than
            // throwing.
            return connectionMode switch
            {
                DataWarehouseViewConnectionMode.ReadOnly => DatasetCreationRestriction.OnlyRO,
                DataWarehouseViewConnectionMode.All => DatasetCreationRestriction.All,
                _ => DatasetCreationRestriction.None
            };
        }
    }
}
