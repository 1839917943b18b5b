/*
 * Supplies help text for the rounding functions and for Mod and Fabs.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
    public const string ROUND_DESCRIPTION = "ROUND() округляет значение в большую или меньшую сторону до ближайшего целого числа, сдвигая его на величину смещения.";

    /// <summary>
    /// Round, Floor and Ceil share one template in which offset can only follow step. Round(x,
    /// step) is a valid form, but an offset cannot be given without a step.
    /// </summary>
    public const string ROUND_SYNTAX = "Round(x[, step[, offset]])";

    public const string FLOOR_DESCRIPTION = "FLOOR() округляет значение в меньшую сторону до ближайшего кратного числа, предшествующего целому числу в значении, сдвигая его на величину смещения.";

    public const string FLOOR_SYNTAX = "Floor(x[, step[, offset]])";

    public const string CEIL_DESCRIPTION = "CEIL() округляет заданное значение в большую сторону до ближайшего кратного заданного числа, сдвигая его на число смещения, указанное в функции.";

    public const string CEIL_SYNTAX = "Ceil(x[, step[, offset]])";

    public const string MOD_DESCRIPTION = "MOD() возвращает неотрицательный остаток целочисленного деления.";

    /// <summary>
    /// Mod takes exactly two integer arguments and has no optional part; its description states a
    /// non-negative remainder.
    /// </summary>
    public const string MOD_SYNTAX = "Mod(integer_number1, integer_number2)";

    public const string FABS_DESCRIPTION = "FABS() возвращает абсолютное значение.";

    public const string FABS_SYNTAX = "Fabs(x)";

}
