/*
 * Exposes a settable dataset name for replacers that work on dataset fields.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces {
public interface IDataSetFieldNameReplacer {
    public string DatasetName { get; set; }
}
}
