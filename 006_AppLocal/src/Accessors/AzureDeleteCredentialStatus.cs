namespace App.Local.Accessors;

public enum AzureDeleteCredentialStatus
{
    Ok,
    TenantMissing,
    RefreshTokenMissing,
    TimedOut,
    RefreshRejected,
    PermissionMissing,
    Failed
}
