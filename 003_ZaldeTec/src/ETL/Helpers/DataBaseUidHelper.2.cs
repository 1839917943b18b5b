/*
 * Reads the first license configuration row and returns its LicenseUID up to the first hyphen, for
 * example "ab-cd" gives "ab"; FirstAsync throws when no row exists.
 */
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.ETL.Helpers;

public static class DataBaseUidHelper
{
    public static async Task<string> GetDatabaseUid(ZaldeTecDatabaseContext databaseContext, CancellationToken cToken = default)
    {
        var licenseUid = await databaseContext.BILicenseConfigs.FirstAsync(cToken);
        return licenseUid.LicenseUID.Split("-")[0];
    }
}
