/*
 * Extends the restriction request with an Id and a Success string.
 */
namespace ZaldeTec.ViewModels.Restrictions;

public sealed class RestrictionResponseViewModel : RestrictionRequestViewModel
{
    public int Id { get; set; }
    
    public string? Success { get; set; }
    
}
