/*
 * Missed-backup record in which ScheduledTime is required, unlike the nullable one in the Backups
 * model.
 */
using System;

namespace Dorrevio.Net.ViewModels.Backups
{
    public class MissedBackupViewModel
    {
        public int BackupConfigurationId { get; set; }
        public DateTime ScheduledTime { get; set; }
        public int AccountId { get; set; }
    }
}
