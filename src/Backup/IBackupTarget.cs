namespace Dravifen.Core.Backup;

/// <summary>
/// One place backups go, such as a local folder or a server.
/// </summary>
public interface IBackupTarget
{
    /// <summary>The destination's name, as the summary shows it.</summary>
    string Name { get; }

    /// <summary>
    /// Store the archive, then delete the older backups there so only the newest
    /// <paramref name="keep"/> remain (see <see cref="BackupArchive.SelectExpired"/>).
    /// </summary>
    /// <param name="zipPath">The archive to store; its file name carries the timestamp.</param>
    /// <param name="keep">How many backups to keep.</param>
    void Upload(string zipPath, int keep);
}
