/*
 * The ten file and directory operations that a batched repo filesystem request can apply.
 */
namespace Contracts.Domain.Enums;

public enum BatchedRepoFsOperation
{
    AddFile,
    EditFile,
    ReplaceFile,
    DeleteFile,
    MoveFile,
    RenameFile,
    AddDirectory,
    DeleteDirectory,
    MoveDirectory,
    RenameDirectory
}
