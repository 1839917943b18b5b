/*
 * Holds formula text; ReplaceNameInFormula returns nothing, so the result is read back from
 * Formula.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces {
public interface INameReplacerInFormula {
    public string Formula { get; }
    
    public bool ContainsNameInFormula(string name);

    public void ReplaceNameInFormula(string oldName, string newName);
}
}
