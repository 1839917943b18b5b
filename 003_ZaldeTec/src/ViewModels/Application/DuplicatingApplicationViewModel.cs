/*
 * Request to duplicate one application, adding its id to the shared duplication options.
 */
using System;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public sealed class DuplicatingApplicationViewModel : DuplicatingApplicationViewModelAbstract {
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
}
