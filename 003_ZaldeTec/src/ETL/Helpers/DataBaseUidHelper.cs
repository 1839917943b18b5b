/*
 * Reads the first license configuration row and returns the leading segment of its UID.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.ETL.Helpers;

public static class DataBaseUidHelper
{
    public static async Task<string> GetDatabaseUid(ZaldeTecDatabaseContext databaseContext, CancellationToken cToken = default)
    {
        // FirstAsync throws if the table has no rows.
        var licenseInfo = await databaseContext.BILicenseConfigs.FirstAsync(cToken);
        // Keeps the text before the first hyphen, so "AB-CD" gives "AB"; with no hyphen the whole
        // UID is returned.
        return licenseInfo.LicenseUID.Split("-")[0];
    }
}
