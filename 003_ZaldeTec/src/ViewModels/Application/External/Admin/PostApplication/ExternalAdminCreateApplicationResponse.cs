/*
 * Shapes the JSON returned after an admin creates an application. It converts an internal
 * SuccessWithDataResponse<ApplicationInfoExportViewModel> into the external success envelope. The
 * mapper keeps the success flag, uses Data.Name as the body's name, and copies the fields of
 * Data.Value into a flat response record. It converts the nested access modifiers separately and
 * returns null for them when they are absent.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Responses;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplication;

public sealed record ExternalAdminCreateApplicationResponse
{
    /// <summary>
    /// The JSON names differ from the C# names. For example, ApplicationId is written as "id" and
    /// ApplicationOriginalId as "originalId".
    /// </summary>
    [JsonPropertyName("id")] public Guid ApplicationId { get; init; }
    [JsonPropertyName("originalId")] public Guid? ApplicationOriginalId { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("description")] public string Description { get; init; }
    [JsonPropertyName("directoryId")] public int DirectoryId { get; init; }
    [JsonPropertyName("icon")] public string Icon { get; init; }
    [JsonPropertyName("datasourceId")] public int DatasourceId { get; init; }
    [JsonPropertyName("datasourceName")] public string DatasourceName { get; init; }

    [JsonPropertyName("accessModifiers")]
    public ExternalAdminCreateApplicationResourceModifierResponse AccessModifiers { get; init; }
}

/// <summary>
/// Children and Parent are left out of the JSON when they are null rather than written as null.
/// Self has no such attribute.
/// </summary>
public sealed record ExternalAdminCreateApplicationResourceModifierResponse
{
    public string Self { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Parent { get; init; }
}

internal static class ExternalAdminCreateApplicationResponseMapper
{
    /// <summary>
    /// Data.Value supplies every field of the body. It is read once per property.
    /// </summary>
    internal static ExternalSuccessWithDataResponse<ExternalAdminCreateApplicationResponse>
        ToExternalAdminCreateApplicationResponse(this SuccessWithDataResponse<ApplicationInfoExportViewModel> response)
    {
        return new ExternalSuccessWithDataResponse<ExternalAdminCreateApplicationResponse>(response.Success,
            new ExternalBodyResponse<ExternalAdminCreateApplicationResponse>(response.Data.Name,
                new ExternalAdminCreateApplicationResponse
                {
                    ApplicationId = response.Data.Value.ApplicationId,
                    ApplicationOriginalId = response.Data.Value.ApplicationOriginalId,
                    Name = response.Data.Value.Name,
                    Description = response.Data.Value.Description,
                    DirectoryId = response.Data.Value.DirectoryId,
                    Icon = response.Data.Value.Icon,
                    DatasourceId = response.Data.Value.DatasourceId,
                    DatasourceName = response.Data.Value.DatasourceName,
                    AccessModifiers = ToExternalApplicationResourceModifierResponse(response.Data.Value.AccessModifiers)
                }));
    }

    /// <summary>
    /// A null modifier maps to null, which leaves AccessModifiers null in the response. Otherwise
    /// the same Children dictionary instance is assigned rather than a copy, so a change made
    /// through either object shows in both.
    /// </summary>
    private static ExternalAdminCreateApplicationResourceModifierResponse ToExternalApplicationResourceModifierResponse(this ResourceModifierViewModel modifier)
    {
        return modifier is null
            ? null
            : new ExternalAdminCreateApplicationResourceModifierResponse
            {
                Self = modifier.Self,
                Children = modifier.Children,
                Parent = modifier.Parent
            };
    }

}
