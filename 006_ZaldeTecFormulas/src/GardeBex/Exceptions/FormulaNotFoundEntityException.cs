/*
 * Exception carrying a tuple that names an entity not found in an external source; its error list
 * is empty, and the one-argument constructor supplies a default message.
 */
using System.Collections.Generic;

namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    public sealed class FormulaNotFoundEntityException : BaseFormulaException
    {
        public FormulaNotFoundEntityException(string message, (string Entity, string) entity) :
            base(message, new List<string>())
        {
            Entity = entity;
        }

        public FormulaNotFoundEntityException((string Entity, string) entity) : this("Not found entity in external source", entity)
        {
        }

        public (string Entity, string) Entity { get; private set; }
    }
}
