/*
 * A missed scheduled backup for an account, where ScheduledTime may be absent.
 */
using System;

namespace Dorrevio.Net.Models.Backups
{
    public class MissedBackup
    {
        public int BackupConfigurationId { get; set; }
        public int AccountId { get; set; }
        public DateTime? ScheduledTime { get; set; }
    }
}
