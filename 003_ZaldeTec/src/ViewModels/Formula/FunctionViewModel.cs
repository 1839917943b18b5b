namespace ZaldeTec.ViewModels.Formula;

/// <summary>
/// A function of the formula language as offered to the formula editor.
/// </summary>
public class FunctionViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// Name of the function as written in formulas.
    /// </summary>
    public string Function { get; set; } = null!;

    public string Descriptions { get; set; } = null!;

    public string Syntax { get; set; } = null!;

    /// <summary>
    /// The function is written with brackets after its name.
    /// </summary>
    public bool WithBrackets { get; set; }
}
