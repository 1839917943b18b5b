using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.Visitors;

namespace ZaldeTec.Formulas.Visitors;

/// <summary>
/// Класс предоставляет методы расширения для поиска названий датасетов среди листов дерева AST 
/// </summary>
public static class DataSetFieldAstNodeExtensions
{
    /// <summary>
    /// Находит названия полей по формуле и датасет
    /// </summary>
    public static IEnumerable<(string, string)> GetDataSetFields(this IASTNode root)
    {
        // A fresh visitor per call keeps entities from piling up across calls.
        var visitor = new DataSetFieldVisitor();
        root.Access(visitor);
        return visitor.Entities;
    }
}
