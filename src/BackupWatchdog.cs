/*
 * Finds scheduled backups that never ran and files a report for each one through the internal web
 * API. MonitorMissedBackups drives the flow: it authenticates, fetches the missed list, optionally
 * asks for confirmation, then submits each entry unless in dry-run mode. The auth token obtained
 * by Authenticate is held on the instance and sent as the X-Auth-Token header by the fetch and
 * submit calls, so Authenticate must run before either of them.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Collections.Generic;
using Dorrevio.Net.Settings;
using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.ViewModels.Authentication;
using log4net;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.ViewModels.Backups;

namespace Dorrevio.Service.BackupWatchdog
{
    public class BackupWatchdog
    {
        private static string GetSetting(WEBSITE_SETTING ws)
        {
            return AppSetting.Settings[ws.ToString()];
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(BackupWatchdog));
        /// <summary>
        /// Null until Authenticate succeeds; the fetch and report calls put it in their request
        /// header as is.
        /// </summary>
        string ServiceAuthToken = null;
        /// <summary>
        /// Built once, when the instance is constructed, from the site address and internal API
        /// directory settings, so those settings must be readable by then and later changes are not
        /// seen.
        /// </summary>
        private string api = $"{GetSetting(WEBSITE_SETTING.WEBSITE_Address)}/{GetSetting(WEBSITE_SETTING.WEBSITE_INTERNAL_APIDIR)}";

        public void MonitorMissedBackups(RunMode mode = RunMode.ASK)
        {
            using (new ScopeLog())
            {
                Authenticate();
                log.Debug($"Executing in mode: {mode}");

                log.Info("Scanning missed backups");
                List<MissedBackup> missed = GetMissedBackups();

                // Debug.Assert is only active in debug builds; release builds go straight to the
                // Count check.
                Debug.Assert(missed != null, "GetMissedBackups returned null");

                if (missed.Count == 0)
                {
                    log.Info("No missed backups found; nothing to do");
                    return;
                }

                log.Info($"Found {missed.Count} missed backups");

                // Only ASK prompts; FORCE and DRY carry on without asking.
                if (mode == RunMode.ASK)
                {
                    string prompt = $"Send reports for {missed.Count} missed backups?";

                    if (DorrevioUtil.confirm(prompt))
                    {
                        log.Debug("Continuing per user confirmation");
                    }
                    else
                    {
                        string msg = "User didn't confirm; aborting";
                        log.Info(msg);
                        Console.Error.WriteLine(msg);
                        // Ends the whole process with exit code 1, so nothing is reported when the
                        // user declines.
                        Environment.Exit(1);
                    }
                }

                // One-based position used for the progress prefix, e.g. the third of five entries
                // logs as "(3/5)".
                int mcounter = 0;
                foreach (var mb in missed)
                {
                    mcounter++;
                    string prefix = $"({mcounter}/{missed.Count})";

                    // The "s" format writes the scheduled time in the sortable ISO 8601-style
                    // pattern.
                    string msg_tail = string.Format("Reporting missed backup for config {0} owned by account {1} at {2:s}", mb.BackupConfigurationId, mb.AccountId, mb.ScheduledTime);

                    // Dry runs log each entry marked "(not)" and skip the submission, so they
                    // still show the full list.
                    if (mode == RunMode.DRY)
                    {
                        log.Info($"{prefix} (not) {msg_tail} (dry run)");
                        continue;
                    }

                    log.Info($"{prefix} {msg_tail}");
                    SubmitMissedBackupReport(mb);
                }
            }
        }

        public List<MissedBackup> GetMissedBackups()
        {
            using (new ScopeLog())
            {
                Uri uri = new Uri(api + "/backup/missed");
                NameValueCollection nv = new NameValueCollection();
                nv.Add("X-Auth-Token", ServiceAuthToken);
                ServiceRequest request = new ServiceRequest(uri, HttpVerbs.GET, nv);
                request.CreateRequest(null);
                return request.MakeRequest<List<MissedBackup>>(true);
            }
        }

        public void SubmitMissedBackupReport(MissedBackup backup)
        {
            using (new ScopeLog())
            {
                // The explicit cast to DateTime throws InvalidOperationException if ScheduledTime
                // is a nullable with no value.
                MissedBackupViewModel report = new MissedBackupViewModel
                {
                    BackupConfigurationId = backup.BackupConfigurationId,
                    ScheduledTime         = (DateTime) backup.ScheduledTime,
                    AccountId             = backup.AccountId
                };

                // Same endpoint as the fetch; PUT with a body files the report, where GET lists
                // missed backups.
                Uri uri = new Uri(api + "/backup/missed");
                NameValueCollection nv = new NameValueCollection();
                nv.Add("X-Auth-Token", ServiceAuthToken);
                ServiceRequest request = new ServiceRequest(uri, HttpVerbs.PUT, nv);
                request.CreateRequest(report);
                request.MakeRequest<string>(true);

                log.Debug($"Miss report for config {report.BackupConfigurationId} sent");
            }
        }

        public void Authenticate()
        {
            using (new ScopeLog())
            {
                Uri uri = new Uri(api + "/auth/appuser");
                ServiceRequest request = new ServiceRequest(uri, HttpVerbs.POST, null);

                AppUserAuthViewModel suData = new AppUserAuthViewModel
                {
                    Username = GetSetting(WEBSITE_SETTING.WEBSITE_SERVICE_USER),
                    Password = GetSetting(WEBSITE_SETTING.WEBSITE_SERVICE_PASSWORD)
                };

                request.CreateRequest(suData);
                // Replaces any earlier token; every later request on this instance uses the new
                // one.
                ServiceAuthToken = request.MakeRequest<LoginTicketDataViewModel>(true).AuthToken;
            }
        }
    }
}
