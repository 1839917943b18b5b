/*
 * Defines the JSON shape of an exported directory, and a FluentValidation validator that checks
 * its id and name. The validator is a separate class and only takes effect where something runs it
 * against a DirectoryExportViewModel.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Directory;

public sealed class DirectoryExportViewModel
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("isPersonal")]
    public bool IsPersonal { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    /// <summary>
    /// The access modifiers are left out of the serialized JSON entirely when the property is null,
    /// rather than being written as null.
    /// </summary>
    [JsonPropertyName("accessModifiers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResourceModifierViewModel AccessModifiers { get; set; }
}

public sealed class DirectoryInfoViewModelValidator : AbstractValidator<DirectoryExportViewModel>
{
    public DirectoryInfoViewModelValidator()
    {
        // For an int, NotEmpty rejects the default value 0, so an id of 0 fails validation.
        RuleFor(x => x.Id)
            .NotEmpty();

        // NotEmpty already rejects null, empty and whitespace-only names.
        RuleFor(x => x.Name)
            .NotEmpty()
            .MinimumLength(1);
    }
}
