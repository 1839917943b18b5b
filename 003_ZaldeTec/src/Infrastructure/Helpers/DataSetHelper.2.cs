using ZaldeTec.Core.Enums;
using ZaldeTec.Models;

namespace ZaldeTec.Infrastructure.Helpers;

public static class DataSetHelper
{
    /// <summary>
    /// Гарантированно устанавливает параметр <b>is_hashed_titles</b>, если он не был найден
    /// </summary>
    /// <param name="dataSetParameters"></param>
    public static void TryAddHashedTitlesParameter(List<DataSetParameter> dataSetParameters)
    {
        ArgumentNullException.ThrowIfNull(dataSetParameters);

        // Uses an ordinal, case-sensitive comparison, so "IS_HASHED_TITLES" does not count and a
        // second parameter is added. The added parameter carries only its name.
        var hashedTitlesParameter = dataSetParameters.Find(f => string.Equals(f.Name, "is_hashed_titles"));

        if (hashedTitlesParameter == null)
            dataSetParameters.Add(new DataSetParameter() { Name = "is_hashed_titles" });
    }
}
