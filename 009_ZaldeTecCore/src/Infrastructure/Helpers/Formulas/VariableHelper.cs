/*
 * Strips every $, (, ) and = from a formula token to leave the bare variable name, so "$(x)="
 * becomes "x".
 */
namespace ZaldeTec.Core.Infrastructure.Helpers.Formulas;
public static class VariableHelper
{
    public static string GetNameVariable(this string str)
    {
        return str.Replace("$", "").Replace("(", "").Replace(")", "").Replace("=", "");
    }
}
