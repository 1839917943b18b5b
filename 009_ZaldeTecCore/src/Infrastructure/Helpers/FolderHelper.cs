/*
 * Probes file-system access by actually trying the operation and converting the outcome into an
 * OperationResult. A missing directory gives not-found, an authorization failure gives
 * access-denied, anything else gives a generic error, and otherwise the result is success with
 * true.
 */
using ZaldeTec.Core.Operations;

using System.IO;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class FolderHelper
{
    public static async Task<OperationResult<bool>> HasPermissionToWriteAsync(string directoryPath)
    {
        try
        {
            // A randomly named file with a one-byte buffer and DeleteOnClose is removed again when
            // the using scope disposes it.
            await using FileStream fs = File.Create(Path.Combine(directoryPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose);
        }
        catch (DirectoryNotFoundException ex)
        {
            return OperationResult.NotFound<bool>(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OperationResult.AccessDenied<bool>(ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<bool>(ex);
        }

        return OperationResult.Success<bool>(true);
    }

    public static async Task<OperationResult<bool>> HasPermissionToReadAsync(string filePath)
    {
        try
        {
            // A missing file raises FileNotFoundException, which falls into the generic error
            // branch rather than NotFound.
            await using FileStream fs = File.OpenRead(filePath);
        }
        catch (DirectoryNotFoundException ex)
        {
            return OperationResult.NotFound<bool>(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            return OperationResult.AccessDenied<bool>(ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<bool>(ex);
        }

        return OperationResult.Success<bool>(true);
    }
}
