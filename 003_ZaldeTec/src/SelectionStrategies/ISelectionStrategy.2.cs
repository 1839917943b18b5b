/*
 * Maps an enum value to a result of type TOut.
 */
using System;

namespace ZaldeTec.SelectionStrategies
{
    public interface ISelectionStrategy<TOut, TParam>
        where TParam : Enum
    {
        TOut Get(TParam param);
    }
}
