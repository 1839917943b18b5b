/*
 * Business exception for a sub-dataset whose parent is direct; it carries the parent DataSet
 * entity so that a handler can inspect it.
 */
namespace ZaldeTec.Exceptions.Concrete;

public sealed class SubDatasetParentIsDirectException :
        Core.Exceptions.BusinessException
{
        /// <summary>
        /// Set only in the constructors, and the private setter keeps it fixed afterwards; neither
        /// constructor checks it for null.
        /// </summary>
        public ZaldeTec.Database.Entities.DataSet ParentDataset { get; private set; }

        public SubDatasetParentIsDirectException(
                ZaldeTec.Database.Entities.DataSet parentDataset,
                string message)
                : base(message)
        {
                ParentDataset = parentDataset;
        }

        public SubDatasetParentIsDirectException(
                ZaldeTec.Database.Entities.DataSet parentDataset,
                string message,
                Exception inner)
                : base(message, inner)
        {
                ParentDataset = parentDataset;
        }
}
