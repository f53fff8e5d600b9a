namespace App.Local.Accessors;

public enum LegacyGiteaRemoteMigrationStatus
{
    Changed,
    Unchanged,
    Skipped,
    Failed
}
