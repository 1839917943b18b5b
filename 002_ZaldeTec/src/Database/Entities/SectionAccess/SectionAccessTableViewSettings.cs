/*
 * Optional integer values X, Y, Width and Height kept for one section access table.
 */
namespace ZaldeTec.Database.Entities.SectionAccess;

public class SectionAccessTableViewSettings
{
    public int Id { get; set; }
    public int SectionAccessTableId { get; set; }

    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}
