/*
 * Flag set of field roles. Each role is one bit, so roles combine with |, and None is zero.
 */
using System;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

[Flags]
public enum FieldType
{
    None = 0x0,
    
    Measure = 0x1,
    
    Filter = 0x2,
    
    Dimension = 0x4,
    
    Order = 0x8,
    
    Other = 0x10
}
