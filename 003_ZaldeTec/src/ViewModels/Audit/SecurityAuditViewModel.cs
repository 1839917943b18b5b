/*
 * Flat shape for showing one security audit entry, with Action and ImportanceLevel carried as
 * strings alongside the numeric ActionId.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.ViewModels.Audit;

public sealed class SecurityAuditViewModel
{
    public DateTime ActionTime { get; set; }

    public int ActionId { get; set; }

    public string? Action { get; set; }

    public string? ImportanceLevel { get; set; }

    public string? ClientAddress { get; set; }

    public string? ServerName { get; set; }

    public string? OperationSubject { get; set; }

    public string? OperationObject { get; set; }

    public string? OperationObjectName { get; set; }

    public string? OperationSubjectAddress { get; set; }

    public string? OperationObjectAddress { get; set; }

    /// <summary>
    /// JsonIgnore keeps the raw ParametersString out of JSON, so serialized output carries
    /// parameters only as the structured Parameters list.
    /// </summary>
    [JsonIgnore]
    public string? ParametersString { get; set; }

    public List<ChangedParameterRecord>? Parameters { get; set; }

    public string? OperationResult { get; set; }

    public string? Message { get; set; }

    public string? Vendor { get; set; }

    public string? Product { get; set; }
}
