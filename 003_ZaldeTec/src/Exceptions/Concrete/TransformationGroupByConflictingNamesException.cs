/*
 * Business exception for a group-by transformation whose names conflict; it carries the
 * conflicting names as a sequence.
 */
namespace ZaldeTec.Exceptions.Concrete;

public sealed class TransformationGroupByConflictingNamesException
        : Core.Exceptions.BusinessException
{
        //************************************************************
        //
        //  Properties..
        //
        //************************************************************

        public IEnumerable<string> ConflictingNames { get; set; }

        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public TransformationGroupByConflictingNamesException(
                IEnumerable<string> conflictingNames)
        {
                // Stores the reference as given, without copying or enumerating it, so a lazy
                // query runs only when ConflictingNames is read; the public setter can also
                // replace it later.
                ConflictingNames = conflictingNames;
        } // constructor
} // class TransformationGroupByConflictingNamesException
