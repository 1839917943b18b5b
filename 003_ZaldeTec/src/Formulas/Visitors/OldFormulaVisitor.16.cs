/*
 * Turns a set-entity AST node into a pair of the looked-up field's Id and the node's Item2 text.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    private KeyValuePair<int, string> ToFieldKey(SetEntityASTNode x)
    {
        // GetField gets Item2 first, then Item1 and _appId, and its result's Id becomes the key.
        return new KeyValuePair<int, string>(_formulasService.GetField(x.Value.Item2, x.Value.Item1, _appId).Id, x.Value.Item2);
    }
}
