/*
 * Carries one note back to the caller as a mutable record whose properties are all plain get/set,
 * so it can be filled in field by field; Users reuses the database NoteUser entity type rather
 * than a separate view type.
 */
namespace ZaldeTec.ViewModels.Note
{
    using ZaldeTec.Database.Entities;

    public sealed record NoteResponse
    {
        public int Id
        {
            get;
            set;
        }

        public int ParentId
        {
            get;
            set;
        }

        public bool IsOwner
        {
            get;
            set;
        }

        public string OwnerName
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public DateTime DateCreated
        {
            get;
            set;
        }

        public DateTime DateModified
        {
            get;
            set;
        }

        /// <summary>
        /// A HashSet, so repeated image strings collapse to one entry; record equality compares
        /// this set by reference, not by contents.
        /// </summary>
        public HashSet<string> Images
        {
            get;
            set;
        }

        public int? BookmarkId
        {
            get;
            set;
        }

        public bool IsRead
        {
            get;
            set;
        }

        public List<NoteUser>? Users
        {
            get;
            set;
        }
    }
}
