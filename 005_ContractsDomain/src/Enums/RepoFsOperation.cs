/*
 * Eight repository operations that add, delete, rename or move files and directories.
 */
namespace Contracts.Domain.Enums;

public enum RepoFsOperation
{
    AddFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    RenameDirectory,
    MoveDirectory
}
