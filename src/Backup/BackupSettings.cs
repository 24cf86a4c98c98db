/*
 * Immutable record of backup options whose init-only properties carry defaults, so a plain new
 * BackupSettings() is usable as-is and with-expressions yield changed copies.
 */
namespace Dravifen.Core.Backup
{
    public sealed record BackupSettings
    {
        public bool    Enabled       { get; init; } = true;
        public int     IntervalHours { get; init; } = 24;
        public bool    OnChange      { get; init; } = true;
        public int     KeepCount     { get; init; } = 10;
        public bool    LocalEnabled  { get; init; } = true;
        public string  LocalDirectory { get; init; } = "";
        public bool    FolderEnabled { get; init; } = false;
        public string  FolderDirectory { get; init; } = "";
        /// <summary>
        /// Each new instance builds its own SftpSettings, so Sftp is non-null unless an initializer
        /// sets it otherwise.
        /// </summary>
        public SftpSettings Sftp    { get; init; } = new();
    }
}
