/*
 * Per-user dimension filter within an application, keyed by application, filter and a string user
 * id.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

public class UserFilter
{
    public int Id { get; set; }
    
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    
    public int FilterId { get; set; }
    public DimensionFilter Filter { get; set; }

    public string UserId { get; set; }
}
