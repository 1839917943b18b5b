/*
 * Request body that names the dataset whose ETL transfer should start, read from the JSON key
 * dataset_id, plus its validator.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Etl;

public sealed class StartEtlTransferViewModel
{
    /// <summary>
    /// Id набора данных
    /// </summary>
    [JsonPropertyName("dataset_id")]
    public int DatasetId { get; set; }
}

public sealed class StartEtlTransferViewModelValidator : AbstractValidator<StartEtlTransferViewModel>
{
    public StartEtlTransferViewModelValidator(IStringLocalizer<ZaldeTec.SharedResource> localizer)
    {
        RuleFor(x => x.DatasetId)
            .NotEmpty()
            .WithName("dataset_id")
            .WithMessage(localizer["WrongIntFormat", "dataset_id"]);
    }
}
