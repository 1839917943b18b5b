/*
 * Carries one entity together with a yes/no flag for each of nine operations, in the shape built
 * by the access checker projection. Map swaps the entity for another value while keeping the
 * flags, and the two Get methods turn the set flags into an operation list or a letter code, both
 * in the same fixed order.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces
{
    public readonly record struct Modifiers<T> : IEquatable<Modifiers<T>>
    {
        public T Entity { get; init; }
        public bool Read { get; init; }
        public bool Create { get; init; }
        public bool Update { get; init; }
        public bool Delete { get; init; }
        public bool Export { get; init; }
        public bool Duplicate { get; init; }
        public bool Publish { get; init; }
        public bool ChangeOwner { get; init; }
        public bool ExportData { get; init; }

        /// <summary>
        /// Calls func exactly once on the current entity; the flags are copied as they are, so
        /// mapping never changes what is permitted.
        /// </summary>
        public Modifiers<TOut> Map<TOut>(Func<T, TOut> func)
        {
            var mappedEntity = func(Entity);

            var result = new Modifiers<TOut>()
            {
                Entity = mappedEntity,
                Read = Read,
                Create = Create,
                Update = Update,
                Delete = Delete,
                Export = Export,
                Duplicate = Duplicate,
                Publish = Publish,
                ChangeOwner = ChangeOwner,
                ExportData = ExportData
            };

            return result;
        }

        /// <summary>
        /// The list order follows the sequence of checks below, and with no flags set the list is
        /// empty.
        /// </summary>
        public IReadOnlyList<AllowOperationType> GetAllowedOperations()
        {
            var result = new List<AllowOperationType>();

            if (Read) result.Add(AllowOperationType.Read);
            if (Create) result.Add(AllowOperationType.Create);
            if (Update) result.Add(AllowOperationType.Update);
            if (Delete) result.Add(AllowOperationType.Delete);
            if (Export) result.Add(AllowOperationType.Export);
            if (Duplicate) result.Add(AllowOperationType.Duplicate);
            if (Publish) result.Add(AllowOperationType.Publish);
            if (ChangeOwner) result.Add(AllowOperationType.ChangeOwner);
            if (ExportData) result.Add(AllowOperationType.ExportData);

            return result;
        }

        /// <summary>
        /// One letter per set flag, in the same order as GetAllowedOperations; for example Read,
        /// Update and Publish give "RUP". Duplicate is T and ExportData is A, and with no flags set
        /// the result is an empty string.
        /// </summary>
        public string GetAllowedOperationsString()
        {
            var result = new System.Text.StringBuilder();

            if (Read) result.Append('R');
            if (Create) result.Append('C');
            if (Update) result.Append('U');
            if (Delete) result.Append('D');
            if (Export) result.Append('E');
            if (Duplicate) result.Append('T');
            if (Publish) result.Append('P');
            if (ChangeOwner) result.Append('O');
            if (ExportData) result.Append('A');

            return result.ToString();
        }
    }
}
