using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using System.Security.Claims;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class DataSetHelper
    {
        /// <summary>
        /// Tries to add (item "is_hashed_titles" string parameter) to the <see cref="BaseDataSet.Parameters"/> collection.
        /// </summary>
        /// <param name="dataSetParameters"><see cref="BaseDataSet.Parameters"/> collection.</param>
        public static void TryAddHashedTitlesParameter(List<DataSetParameter>? dataSetParameters)
        {
            // A null list throws ArgumentNullException even though the parameter type allows null.
            ArgumentNullException.ThrowIfNull(dataSetParameters, nameof(dataSetParameters));

            // The name match is ordinal and case-sensitive, so repeated calls keep one entry, but
            // a differently cased name does not count as present.
            if (dataSetParameters.Find(f => string.Equals(f.Name, "is_hashed_titles")) == null)
            {
                dataSetParameters.Add(new DataSetParameter
                {
                    Name = "is_hashed_titles"
                });
            }
        }
    }
}
