namespace TViewService.Services
{
    /// <summary>Outcome of <see cref="DataPathMigrationService.MigrateAsync"/>.</summary>
    public enum MigrationResult { Success, SamePathNoOp, PathNotWritable, CopyFailed }
}
