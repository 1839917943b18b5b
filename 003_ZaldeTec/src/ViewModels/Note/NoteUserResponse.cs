/*
 * Pairs a nullable list of NoteUser entities with a TotalCount that is set independently of the
 * list.
 */
namespace ZaldeTec.ViewModels.Note
{
    public sealed record NoteUserResponse
    {
        public List<Database.Entities.NoteUser>? Data
        {
            get;
            set;
        }

        public int TotalCount
        {
            get;
            set;
        }
    }
}
