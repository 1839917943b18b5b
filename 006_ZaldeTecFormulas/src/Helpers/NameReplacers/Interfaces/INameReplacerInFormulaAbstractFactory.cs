/*
 * Builds a name replacer over one formula for each kind of name: dataset, dataset field, variable
 * or formula; the field replacer also takes its dataset name.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces {
public interface INameReplacerInFormulaAbstractFactory {
    public INameReplacerInFormula CreateDataSetNameReplacer(string formula);
    
    public INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName);
    
    public INameReplacerInFormula CreateVariableNameReplacer(string formula);

    public INameReplacerInFormula CreateFormulaNameReplacer(string formula);
}
}
