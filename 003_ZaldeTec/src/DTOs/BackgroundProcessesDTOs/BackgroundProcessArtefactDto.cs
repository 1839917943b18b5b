/*
 * Names an artefact of a background process. The two-argument constructor leaves Id at 0.
 */
namespace ZaldeTec.DTOs.BackgroundProcessesDTOs;

public record BackgroundProcessArtefactDto(int Id, int BackgroundProcessId, string Name)
{
    public BackgroundProcessArtefactDto(int backgroundProcessId, string pathArtefact) : this(0, backgroundProcessId, pathArtefact) { }
}
