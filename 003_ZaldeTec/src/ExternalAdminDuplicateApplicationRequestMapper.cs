/*
 * Converts a duplicate request into a DuplicatingApplicationViewModel by copying Id, UserId and
 * DuplicateDataSets unchanged, with no checks of its own.
 */
namespace ZaldeTec .ViewModels . Application . External .Admin .PostDuplicateApplication {
  internal static class ExternalAdminDuplicateApplicationRequestMapper {
    internal static DuplicatingApplicationViewModel
    ToDuplicatingApplicationViewModel ( this ExternalAdminDuplicateApplicationRequest request ) { return new DuplicatingApplicationViewModel {
      Id = request . Id , UserId = request . UserId , DuplicateDataSets = request . DuplicateDataSets ,
    } ; }
  }
}
