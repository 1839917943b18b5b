using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class DataWarehouseViewConnectionModeMapper
    {
        public static DatasetCreationRestriction ToDatasetCreationRestriction(DataWarehouseViewConnectionMode connectionMode)
        {
            // Any other mode (All, or an undefined enum value) maps to None, no restriction, rather
            // than throwing.
            return connectionMode switch
            {
                DataWarehouseViewConnectionMode.Dwh => DatasetCreationRestriction.OnlyDataTransfer,
                DataWarehouseViewConnectionMode.Direct => DatasetCreationRestriction.OnlyDirect,
                _ => DatasetCreationRestriction.None
            };
        }
    }
}
