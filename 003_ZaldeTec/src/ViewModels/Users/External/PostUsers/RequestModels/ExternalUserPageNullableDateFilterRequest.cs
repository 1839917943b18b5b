/*
 * Holds a single Between date-range option; serialization omits Between while it holds its default
 * value.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels {
  using System.Text.Json.Serialization;

  public sealed record ExternalUserPageNullableDateFilterRequest {
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<ExternalUserPageDateRangeRequest>   Between { get; init; }
  }
}
