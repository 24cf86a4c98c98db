namespace Dravifen.Core.Backup;

/// <summary>
/// Where backups go over SFTP.
/// </summary>
public sealed record SftpSettings;
