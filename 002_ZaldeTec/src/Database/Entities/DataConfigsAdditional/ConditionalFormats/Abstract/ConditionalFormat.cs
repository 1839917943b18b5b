namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;

/// <summary>
/// Base for conditional formats. GraphConfigKey is shared by every format kind.
/// </summary>
public abstract class ConditionalFormat
{
	public int Id { get; set; }
	
	public string GraphConfigKey { get; set; }
}
