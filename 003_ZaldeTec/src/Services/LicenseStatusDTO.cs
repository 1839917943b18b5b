namespace ZaldeTec.Services
{
    /// <summary>
    /// Describes the current license status
    /// </summary>
    /// <param name="Licensed">Indicates whether the current license includes ZALDETEC</param>
    /// <param name="LicenseRuleId">
    /// If <paramref name="Licensed"/> is <see langword="true" />, this holds the <see cref="DataModel.LicenseRuleId"/> of the
    /// matching license rule, otherwise it is <see langword="null" />.
    /// </param>
    public sealed record LicenseStatusDTO(bool Licensed, int? LicenseRuleId);
}
