/*
 * Holds a user ID and a list of note IDs, either of which may be left null.
 */
namespace ZaldeTec.ViewModels.Note
{
    public sealed record ReadNotesViewModel
    {
        public string? UserId
        {
            get;
            set;
        }

        public List<int>? NotesIds
        {
            get;
            set;
        }
    }
}
