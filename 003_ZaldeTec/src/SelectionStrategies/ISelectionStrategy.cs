/*
 * Generic strategy that picks a TOut value from an enum parameter.
 */
using System;

namespace ZaldeTec.SelectionStrategies;

public interface ISelectionStrategy<TOut, TParam>
    where TParam : Enum {
    TOut Get(TParam param);
}
