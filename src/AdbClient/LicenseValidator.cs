/*
 * Validates a license key with a remote licensing service and decides whether the program may run.
 * The constructor restores a checksummed cache file, and access is granted while licensing is off,
 * while a fresh accepted answer exists or during a 60-minute grace period after start. A
 * background worker thread calls ValidateOnline once a day, or every 10 minutes after a failed
 * call. Each pass first releases any activation queued by SetLicenseKey, then activates or
 * validates the current key and applies the answer to shared state under one lock. Accepted
 * answers are written to disk with an HMAC so a later start can use them offline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Resources;

namespace AdbClient
{
    /// <summary>License key validation against the licensing service. A definitive
    /// acceptance is cached on disk with a keyed checksum and rechecked by a
    /// background worker thread.</summary>
    internal sealed class LicenseValidator
    {
        /// <summary>
        /// Same value as the 60 minutes added to the start time in the constructor and shown in the
        /// grace messages.
        /// </summary>
        internal const int GraceMinutes = 60;
        internal const int ValidityDays = 365;
        private const int ClockSkewHours = 24;
        /// <summary>
        /// Same value as the 600000 ms worker wait after a failed pass and the 10 minutes named in
        /// Post's log lines.
        /// </summary>
        private const int RetryMinutes = 10;
        internal const int RenewalWindowDays = 30;
        /// <summary>
        /// Age of the last validation, in days, from which SendRenewalReminder starts warning while
        /// the answer is still fresh.
        /// </summary>
        internal const int RefreshAfterDays = 23;
        private const int StaleHours = 24;
        private const string ApiPath = "/v1/customer-portal/license-keys/";
        /// <summary>
        /// Supplies clock, storage, transport, logging and identity, so every time and I/O decision
        /// goes through it.
        /// </summary>
        private readonly HostEnvironment host;
        /// <summary>Start time plus the program grace period.</summary>
        private readonly DateTime graceDeadline;
        /// <summary>
        /// Guards every mutable field below, because UI calls and the worker thread both read and
        /// change them.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Auto-reset event: SetLicenseKey sets it to cut the worker's 24-hour or 10-minute wait
        /// short so a new key is checked at once.
        /// </summary>
        private readonly AutoResetEvent wakeEvent = new AutoResetEvent(false);
        /// <summary>
        /// Assigned once by EnsureWorker under the lock and never cleared, so at most one worker
        /// thread is ever started.
        /// </summary>
        private Thread workerThread;
        /// <summary>Current License Key, or null when none is set.</summary>
        private string licenseKey;
        /// <summary>Cached answer for the current key; null when there is none.</summary>
        private CachedLicense cached;
        /// <summary>Open rejection reason, or null.</summary>
        private string rejectionReason;
        /// <summary>
        /// Set to true only by RefreshAcceptance; cleared on a key change, a rejection, a missing
        /// activation or a passed expiry.
        /// </summary>
        private bool accepted;
        /// <summary>Key of a replaced activation awaiting release; null when there is none.</summary>
        private string pendingReleaseKey;
        /// <summary>Activation id of the replaced activation awaiting release.</summary>
        private string pendingReleaseActivationId;
        /// <summary>
        /// Makes CheckAccess log the end of access only once; reset when the key changes or an
        /// answer is accepted.
        /// </summary>
        private bool expiryWarned;
        /// <summary>Last same-client check (throttle); MinValue when none yet.</summary>
        private DateTime lastSameClientCheck = DateTime.MinValue;
        /// <summary>
        /// Time of the last renewal warning, reset to MinValue after each accepted answer so the
        /// next lapse warns at once.
        /// </summary>
        private DateTime lastReminder = DateTime.MinValue;
        /// <summary>
        /// Static key for the cache checksum, built from the table's hex text when the class is
        /// first used.
        /// </summary>
        private static readonly byte[] HmacKey = HexToBytes(StringTable.CachedString122());
        /// <summary>Restores the cached answer for the current device and logs the
        /// licensing state at start-up.</summary>
        /// <param name="environment">Host services and identity.</param>
        internal LicenseValidator(HostEnvironment environment) {
            // Must be assigned before LoadCache, because CachePath, ComputeChecksum and
            // CurrentDeviceId all read host.
            host = environment;
            graceDeadline = environment.Clock.Invoke().AddMinutes(60d);
            CachedLicense stored = LoadCache();
            // A cache written on another device is ignored, so a copied file is never used even if
            // its checksum matches.
            if (stored != null && stored.DeviceId == CurrentDeviceId()) {
                licenseKey = stored.Key;
                cached = stored;
                // Sets accepted from the restored entry's expiry; freshness of the last validation
                // is checked separately later.
                this.RefreshAcceptance();
            }
            // A key is configured but no accepted answer exists, so only the grace deadline keeps
            // access open; the lapse warning below does not apply.
            if (HasLicenseKey() && !accepted) {
                host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString11() + 60.ToString() + StringTable.CachedString12() + graceDeadline.ToLocalTime().ToString(StringTable.CachedString13(), CultureInfo.InvariantCulture));
                return;
            }
            // Reached with licensing off or with an accepted answer; for an accepted but stale
            // answer it warns why the last validation no longer counts.
            if (HasLicenseKey() && !IsAnswerFresh(host.Clock.Invoke())) {
                host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString4() + this.DescribeLapse(host.Clock.Invoke()) + StringTable.CachedString14() + 60.ToString() + StringTable.CachedString15());
            }
        }
        /// <summary>Device name for log attribution, falling back to the product name.</summary>
        private string GetLogName() {
            // An empty or null display name falls back to the product name.
            return string.IsNullOrEmpty(host.DisplayName) ? host.ProductName : host.DisplayName;
        }
        internal bool HasLicenseKey() {
            // Licensing counts as on only while the host's LicenseKey2 is non-empty; the locally
            // stored licenseKey field plays no part here.
            return !string.IsNullOrEmpty(host.LicenseKey2);
        }
        /// <summary>True while a fresh accepted answer exists for the current key.</summary>
        internal bool IsLicensedNow() {
            lock (sync) {
                // Requires both a valid expiry and a validation at most 30 days old; the grace
                // period does not count here.
                return accepted && IsAnswerFresh(host.Clock.Invoke());
            }
        }
        /// <summary>True while licensing is off, a fresh accepted answer exists, or
        /// the program grace period is still running. Logs once when access ends.</summary>
        internal bool CheckAccess() {
            // With licensing off every request is granted.
            if (!HasLicenseKey()) {
                return true;
            }
            lock (sync) {
                DateTime now = host.Clock.Invoke();
                if (accepted && IsAnswerFresh(now)) {
                    return true;
                }
                // Inside the first 60 minutes after construction access is granted even with a
                // rejected or stale answer.
                if (now < graceDeadline) {
                    return true;
                }
                // Logged once per lapse; the message text depends on whether an accepted but stale
                // answer exists.
                if (!expiryWarned) {
                    expiryWarned = true;
                    host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString16() + 60.ToString() + StringTable.CachedString17() + this.GetStatusSuffix(now) + (accepted ? StringTable.CachedString20() + 60.ToString() + StringTable.CachedString19() : StringTable.CachedString18() + 60.ToString() + StringTable.CachedString19()));
                }
                return false;
            }
        }
        /// <summary>Grants access when <see cref="CheckAccess"/> does; otherwise logs
        /// the request at most once a minute and refuses.</summary>
        /// <param name="externalIp">External IP reported by the device.</param>
        internal bool RequireActivation(string externalIp) {
            // CheckAccess takes the lock itself, so it is called before this method's own lock is
            // taken.
            if (this.CheckAccess()) {
                return true;
            }
            lock (sync) {
                DateTime now = host.Clock.Invoke();
                // Throttles the refusal log to once a minute: a refusal at t logs, one at t+30s is
                // silent, one at t+60s logs again.
                if (now - lastSameClientCheck < TimeSpan.FromMinutes(1d)) {
                    return false;
                }
                lastSameClientCheck = now;
            }
            host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString21() + externalIp + StringTable.CachedString22());
            return false;
        }
        /// <summary>License status line built from the current state, with no
        /// service call.</summary>
        internal string GetStatusMessage() {
            // Licensing off yields a fixed status text without reading any state.
            if (!HasLicenseKey()) {
                return StringTable.CachedString23();
            }
            lock (sync) {
                DateTime now = host.Clock.Invoke();
                // Only the last four characters of the key are shown, through MaskLicenseKey.
                string keyText = licenseKey == null ? StringTable.CachedString25() : StringTable.CachedString24() + MaskLicenseKey(licenseKey);
                if (accepted && IsAnswerFresh(now)) {
                    // Expiry comes from GetExpiry, so a missing expires_at shows as creation time
                    // plus 365 days.
                    return StringTable.CachedString26() + keyText + StringTable.CachedString27() + FormatTime(GetExpiry(cached)) + StringTable.CachedString28() + FormatTime(cached.LastValidatedAt) + StringTable.CachedString29();
                }
                string graceText;
                // The grace deadline is stored in UTC and shown in local time with an invariant
                // culture.
                if (now < graceDeadline) {
                    string prefix = StringTable.CachedString31();
                    DateTime deadline = graceDeadline;
                    deadline = deadline.ToLocalTime();
                    graceText = prefix + deadline.ToString(StringTable.CachedString13(), CultureInfo.InvariantCulture);
                } else {
                    graceText = StringTable.CachedString30();
                }
                return StringTable.CachedString32() + keyText + this.GetStatusSuffix(now) + StringTable.CachedString33() + graceText;
            }
        }
        /// <summary>Stores a License Key entered at the UI: trims it, treats the
        /// default sentinel as empty and caps it at 100 characters. A changed key
        /// queues the previous activation for release, clears the cached answer
        /// and schedules validation.</summary>
        /// <param name="entry">Raw entry text from the UI.</param>
        internal void SetLicenseKey(string entry) {
            // A null entry is treated as empty before trimming.
            string key = (entry ?? string.Empty).Trim();
            // Entering the sentinel text, in any letter case, clears the key like an empty entry.
            if (key.Equals(StringTable.CachedString34(), StringComparison.OrdinalIgnoreCase)) {
                key = string.Empty;
            }
            // A 120-character entry keeps its first 100 characters.
            if (key.Length > 100) {
                key = key.Substring(0, 100);
            }
            lock (sync) {
                string previous = licenseKey ?? string.Empty;
                // Re-entering the current key keeps the cached answer and only makes sure the
                // worker runs.
                if (key == previous) {
                    this.EnsureWorker();
                    return;   // same License Key: no-op
                }
                // Only one release can wait at a time: a second key change before the worker runs
                // replaces the earlier queued release.
                if (cached != null && cached.ActivationId2 != null) {
                    pendingReleaseKey = cached.Key;   // queue the previous activation for release
                    pendingReleaseActivationId = cached.ActivationId2;
                }
                // Empty input clears the key; the state below is reset so the new key starts
                // unaccepted with no cached answer.
                licenseKey = key.Length == 0 ? null : key;
                cached = null;
                accepted = false;
                rejectionReason = null;
                expiryWarned = false;
                // The cache file is deleted at once, so a restart before the next pass does not
                // restore the old key's answer.
                DeleteCache();
                // Called under the lock so two callers can never both see workerThread null and
                // start two threads.
                this.EnsureWorker();
            }
            // With licensing off nothing is logged and the worker is not woken.
            if (!HasLicenseKey()) {
                return;
            }
            // An empty key logs a cleared message; otherwise the masked new key is logged.
            host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString4() + (key.Length == 0 ? StringTable.CachedString37() : StringTable.CachedString35() + MaskLicenseKey(key) + StringTable.CachedString36()));
            // Wakes the worker so the new key is activated now rather than after the current wait.
            wakeEvent.Set();
        }
        internal void ResumeWorker() {
            // Lets the host start the worker after construction, since the constructor itself
            // never starts it.
            lock (sync) {
                this.EnsureWorker();
            }
        }
        /// <summary>Starts the background worker thread once, when licensing is on
        /// and background checks are enabled.</summary>
        private void EnsureWorker() {
            // Also returns while background checks are disabled, leaving validation to direct
            // calls of ValidateOnline.
            if (!HasLicenseKey() || !host.BackgroundChecksEnabled || workerThread != null) {
                return;
            }
            workerThread = new Thread(new ThreadStart(this.WorkerLoop));
            // Background thread, so the endless loop does not keep the process alive at shutdown.
            workerThread.IsBackground = true;
            workerThread.Name = host.ProductName + StringTable.CachedString38();
            workerThread.Start();
        }
        private void WorkerLoop() {
            // Runs for the life of the process; each pass validates, maybe reminds, then waits.
            while (true) {
                bool succeeded = true;
                try {
                    succeeded = this.ValidateOnline();
                }
                catch (Exception ex) {
                    // Any exception from a pass is logged and treated as a failed call, so the
                    // next pass comes sooner.
                    host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString39() + ex.Message);
                    succeeded = false;
                }
                this.SendRenewalReminder();
                // 86400000 ms is 24 hours after a definite answer; 600000 ms is 10 minutes after a
                // failed call. A wake signal ends either wait early.
                wakeEvent.WaitOne(succeeded ? 86400000 : 600000);
            }
        }
        /// <summary>One validation pass: release a replaced activation, then
        /// activate or validate the current key. Returns false only when the
        /// service could not be reached, so the loop retries sooner.</summary>
        internal bool ValidateOnline() {
            // Licensing off counts as a successful pass, so the worker keeps its 24-hour wait.
            if (!HasLicenseKey()) {
                return true;
            }
            string releaseKey, releaseActivationId, currentKey;
            CachedLicense current;
            // Copies the shared state under the lock so the slow HTTP calls below run without
            // holding it.
            lock (sync) {
                releaseKey = pendingReleaseKey;
                releaseActivationId = pendingReleaseActivationId;
                currentKey = licenseKey;
                current = cached;
            }
            if (releaseKey != null) {
                Answer releaseAnswer;
                // A failed release ends the pass before the current key is checked, so the release
                // is tried again on the next, sooner pass.
                if (this.Post(StringTable.CachedString40(), BuildJson(new string[]{StringTable.CachedString41(), releaseKey, StringTable.CachedString42(), host.LicenseKey2, StringTable.CachedString43(), releaseActivationId}), out releaseAnswer) == 0) {
                    return false;
                }
                // Cleared only after a real answer, so a lost answer is retried.
                lock (sync) {
                    // A key change during the call may have queued a different release; only the
                    // one just sent is cleared.
                    if (pendingReleaseKey == releaseKey) {
                        pendingReleaseKey = pendingReleaseActivationId = null;
                    }
                }
                host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString44() + MaskLicenseKey(releaseKey) + StringTable.CachedString45());
            }
            // No current key: the key was cleared, and at most the release above was needed.
            if (currentKey == null) {
                return true;
            }
            // Activation is needed when nothing is cached or the cache belongs to another key;
            // otherwise the stored activation id is validated.
            bool activating = current == null || current.Key != currentKey;   // new key: first activation
            Answer answer;
            int status = activating ? this.Activate(currentKey, out answer) : this.Post(StringTable.CachedString46(), BuildJson(new string[]{StringTable.CachedString41(), currentKey, StringTable.CachedString42(), host.LicenseKey2, StringTable.CachedString43(), current.ActivationId2, StringTable.CachedString47(), host.BenefitId2}), out answer);
            // Status 0 means the service gave no definite answer, so nothing is changed and the
            // worker retries in 10 minutes.
            if (status == 0) {
                return false;
            }
            // A definite 404 on validation means the activation is gone: activate the key again.
            if (!activating && status == 404) {
                // The activation is gone: activate the key again.
                activating = true;
                status = this.Activate(currentKey, out answer);
                if (status == 0) {
                    return false;
                }
            }
            // An activation returned for another organization or benefit id is released at once;
            // the release result is not checked, and ApplyAnswer then records the mismatch.
            if (activating && status == 200 && !this.MatchesUnit(answer) && !string.IsNullOrEmpty(answer.ActivationId)) {
                // An activation that does not belong to this unit is released again.
                Answer releaseAnswer;
                this.Post(StringTable.CachedString40(), BuildJson(new string[]{StringTable.CachedString41(), currentKey, StringTable.CachedString42(), host.LicenseKey2, StringTable.CachedString43(), answer.ActivationId}), out releaseAnswer);
            }
            // Only definite answers reach ApplyAnswer.
            this.ApplyAnswer(currentKey, activating, status, answer);
            return true;
        }
        private int Activate(string key, out Answer answer) {
            // The activation label is the instance name, or the product name when that is empty,
            // followed by the device id.
            string label = string.IsNullOrEmpty(host.InstanceName) ? host.ProductName : host.InstanceName;
            return this.Post(StringTable.CachedString48(), BuildJson(new string[]{StringTable.CachedString41(), key, StringTable.CachedString42(), host.LicenseKey2, StringTable.CachedString49(), label + StringTable.CachedString50() + CurrentDeviceId()}), out answer);
        }
        private bool MatchesUnit(Answer answer) {
            // Both ids are compared case-insensitively; any mismatch makes the answer count as not
            // belonging to this unit.
            return string.Equals(answer.OrganizationIdOfKey, host.LicenseKey2, StringComparison.OrdinalIgnoreCase) && string.Equals(answer.BenefitIdOfKey, host.BenefitId2, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>Decides a pass's answer and updates the state. A rejection
        /// records its reason; a 403 or 404 also clears the cached answer. State for
        /// a key other than the expected one is left alone.</summary>
        private void ApplyAnswer(string key, bool activating, int status, Answer answer) {
            // Reasons are checked in order, and the first match wins: status 403, 404, 422, a unit
            // mismatch, a key status other than the expected one, then an activation with no id.
            string reason = null;
            if (status == 403) {
                reason = StringTable.CachedString51();
            } else if (status == 404) {
                reason = StringTable.CachedString52();
            } else if (status == 422) {
                reason = StringTable.CachedString53();
            } else if (!this.MatchesUnit(answer)) {
                reason = StringTable.CachedString54();
            } else if (answer.StatusOfKey != StringTable.CachedString55()) {
                // A missing key status is shown with the table's placeholder text.
                reason = StringTable.CachedString56() + (answer.StatusOfKey ?? StringTable.CachedString57());
            } else if (activating && string.IsNullOrEmpty(answer.ActivationId)) {
                reason = StringTable.CachedString58();
            }
            bool wasAccepted;
            lock (sync) {
                // The key changed while the call ran, so this answer is for an old key and is
                // dropped.
                if (licenseKey != key) {
                    return;
                }
                // Remembered so an accepted answer is logged only when it changes the state from
                // unaccepted.
                wasAccepted = accepted && IsAnswerFresh(host.Clock.Invoke());
                if (reason != null) {
                    accepted = false;
                    rejectionReason = reason;
                    // 403 and 404 also drop the cached answer; a 422 or a unit or status mismatch
                    // keeps it but clears acceptance.
                    if (status == 403 || status == 404) {
                        cached = null;
                        DeleteCache();
                    }
                } else {
                    // On validation the existing entry is reused, so its activation id survives;
                    // only activation sets a new one.
                    CachedLicense entry = cached;
                    if (entry == null) {
                        entry = new CachedLicense();
                        entry.Key = key;
                        entry.DeviceId = CurrentDeviceId();
                    }
                    if (activating) {
                        entry.ActivationId2 = answer.ActivationId;
                    }
                    entry.Status2 = answer.StatusOfKey;
                    DateTime? created = ParseTime(answer.CreatedAtOfKey);
                    // A missing or invalid created_at falls back to the current clock time, which
                    // then drives the 365-day default expiry.
                    entry.CreatedAt2 = created.HasValue ? created.GetValueOrDefault() : host.Clock.Invoke();
                    entry.ExpiresAt2 = ParseTime(answer.ExpiresAtOfKey);
                    // Every accepted answer restarts the 30-day freshness window from now.
                    entry.LastValidatedAt = host.Clock.Invoke();
                    cached = entry;
                    SaveCache(entry);
                    // Can still reject the answer when its expiry date has already passed for the
                    // host's current date.
                    this.RefreshAcceptance();
                    expiryWarned = false;
                    lastReminder = DateTime.MinValue;
                }
            }
            if (reason != null) {
                host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString59() + MaskLicenseKey(key) + StringTable.CachedString60() + reason);
                return;
            }
            // Logs only on the change from not accepted to accepted, so the daily validation stays
            // silent.
            if (accepted && !wasAccepted) {
                host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString61() + MaskLicenseKey(key) + StringTable.CachedString27() + FormatTime(GetExpiry(cached)));
                return;
            }
            // Reached when RefreshAcceptance rejected an otherwise good answer, such as one whose
            // expiry date has passed.
            if (!accepted) {
                host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString59() + MaskLicenseKey(key) + StringTable.CachedString62() + rejectionReason);
            }
        }
        /// <summary>Recomputes the acceptance flag from the cached answer and the
        /// host's current date.</summary>
        private void RefreshAcceptance() {
            // Without an activation id there is nothing to accept.
            if (cached == null || cached.ActivationId2 == null) {
                accepted = false;
                return;
            }
            DateTime expiry = GetExpiry(cached);
            // Compares whole dates: an expiry at any time on day D still counts for all of D and
            // is rejected from D+1 on.
            if (host.CurrentDate.Date > expiry.Date) {
                accepted = false;
                rejectionReason = StringTable.CachedString63() + FormatTime(expiry) + StringTable.CachedString64() + FormatTime(host.CurrentDate) + StringTable.CachedString65();
                return;
            }
            accepted = true;
            rejectionReason = null;
        }
        /// <summary>Stored expires_at, or the creation time plus 365 days when the
        /// service supplied none.</summary>
        private static DateTime GetExpiry(CachedLicense entry) {
            // No entry yields MinValue, which FormatTime shows as unknown.
            if (entry == null) {
                return DateTime.MinValue;
            }
            DateTime? expires = entry.ExpiresAt2;
            if (!expires.HasValue) {
                // A created time of T gives an expiry of T plus 365 days.
                return entry.CreatedAt2.AddDays(365d);
            }
            return expires.GetValueOrDefault();
        }
        /// <summary>Reason appended to the status line; empty while the answer is valid.</summary>
        private string GetStatusSuffix(DateTime now) {
            // A recorded rejection wins over a lapse description.
            if (rejectionReason != null) {
                return StringTable.CachedString4() + rejectionReason;
            }
            // An accepted but stale answer explains the lapse instead.
            if (accepted && !IsAnswerFresh(now)) {
                return StringTable.CachedString4() + this.DescribeLapse(now);
            }
            return string.Empty;
        }
        /// <summary>True while the last validation is at most 30 days old and not
        /// more than 24 hours in the future.</summary>
        private bool IsAnswerFresh(DateTime now) {
            // No cached answer, or no validation time, is never fresh.
            if (cached == null || cached.LastValidatedAt == DateTime.MinValue) {
                return false;
            }
            DateTime validatedAt = cached.LastValidatedAt;
            // A clock more than 24 hours behind the validation time is not trusted: validated at
            // noon, a now before noon the day before fails.
            if (now < validatedAt.AddHours(-24d)) {
                return false;
            }
            // Exactly 30 days after validation is still fresh; one second later it is not.
            return now - validatedAt <= TimeSpan.FromDays(30d);
        }
        /// <summary>Describes why the last validation no longer counts.</summary>
        private string DescribeLapse(DateTime now) {
            // Expects a cached entry; both callers reach it only while one exists.
            DateTime validatedAt = cached.LastValidatedAt;
            if (validatedAt == DateTime.MinValue) {
                return StringTable.CachedString66();
            }
            // Same 24-hour clock-skew test as IsAnswerFresh, so the message matches the reason
            // freshness failed.
            if (now < validatedAt.AddHours(-24d)) {
                return StringTable.CachedString67() + FormatTime(validatedAt) + StringTable.CachedString29();
            }
            return StringTable.CachedString68() + FormatTime(validatedAt) + StringTable.CachedString69() + 30.ToString() + StringTable.CachedString70();
        }
        /// <summary>Warns, at most once a day, when an accepted answer is due for
        /// refresh or has lapsed.</summary>
        internal void SendRenewalReminder() {
            string message = null;
            lock (sync) {
                // Only an accepted answer with a cache gets reminders; rejections are logged
                // elsewhere.
                if (!HasLicenseKey() || !accepted || cached == null) {
                    return;
                }
                DateTime now = host.Clock.Invoke();
                bool fresh = IsAnswerFresh(now);
                // Validated on day 0: silent until day 23, then warns while fresh through day 30,
                // then warns that it lapsed.
                if (fresh && now - cached.LastValidatedAt < TimeSpan.FromDays(23d)) {
                    return;
                }
                // Allows one reminder per 24 hours; a clock that moved back before lastReminder
                // allows a new one at once.
                if (lastReminder != DateTime.MinValue && now >= lastReminder && now - lastReminder < TimeSpan.FromDays(1d)) {
                    return;   // once per day
                }
                lastReminder = now;
                // A fresh answer gets a refresh-due warning with the date it lapses, last
                // validation plus 30 days; a lapsed one gets the lapse description.
                message = fresh ? this.GetLogName() + StringTable.CachedString73() + FormatTime(cached.LastValidatedAt) + StringTable.CachedString74() + FormatTime(cached.LastValidatedAt.AddDays(30d)) + StringTable.CachedString75() + 60.ToString() + StringTable.CachedString76() : this.GetLogName() + StringTable.CachedString4() + this.DescribeLapse(now) + StringTable.CachedString71() + 60.ToString() + StringTable.CachedString72();
            }
            // Logged outside the lock so a slow log sink does not block other callers.
            host.LogWarning.Invoke(message);
        }
        /// <summary>Posts to the licensing service. Returns the HTTP status of a
        /// definite answer, or 0 when the service could not be used; answer is set
        /// only for a decodable 200 response.</summary>
        private int Post(string path, string body, out Answer answer) {
            answer = null;
            HttpResult result;
            try {
                // Every path is appended to the host's base URL after a table separator.
                result = host.HttpPost.Invoke(host.ApiBaseUrl + StringTable.CachedString77() + path, body);
            }
            catch (Exception ex) {
                result = new HttpResult { StatusCode = 0, ErrorMessage = ex.Message };
            }
            if (result.StatusCode == 0) {
                host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString78() + (result.ErrorMessage ?? StringTable.CachedString79()) + StringTable.CachedString80() + 10.ToString() + StringTable.CachedString19());
                return 0;
            }
            string responseBody = result.Body ?? string.Empty;
            // Only a 200 body is decoded into an answer.
            if (result.StatusCode == 200) {
                answer = ParseAnswer(responseBody);
            }
            bool definite;
            // Sorts statuses into definite answers and transient failures; a 200 with an
            // undecodable body is not definite.
            if (result.StatusCode == 200 && answer != null) {
                definite = true;
            } else if (result.StatusCode == 204 || result.StatusCode == 422) {
                definite = true;
            } else if (result.StatusCode == 403 && responseBody.Contains(StringTable.CachedString81())) {
                definite = true;
            } else if (result.StatusCode == 404) {
                definite = responseBody.Contains(StringTable.CachedString82());
            } else {
                definite = false;
            }
            if (definite) {
                return result.StatusCode;
            }
            // Cleared so a non-definite 200 never leaks a partial answer to the caller.
            answer = null;
            host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString83() + result.StatusCode.ToString() + StringTable.CachedString84() + 10.ToString() + StringTable.CachedString19());
            return 0;
        }
        /// <summary>Device id supplied by the host, with a fixed fallback.</summary>
        private string CurrentDeviceId() {
            string deviceId = null;
            try {
                // A missing delegate or a throwing one falls back to the fixed id below.
                deviceId = host.GetDeviceId != null ? host.GetDeviceId.Invoke() : null;
            }
            catch (Exception) {
                // fall back to the default id
            }
            // An empty id also falls back, so the id is never empty.
            if (!string.IsNullOrEmpty(deviceId)) {
                return deviceId;
            }
            return StringTable.CachedString85();
        }
        /// <summary>Masked form of a key for log lines: only its last four characters.</summary>
        internal static string MaskLicenseKey(string key) {
            if (!string.IsNullOrEmpty(key)) {
                // A key of four characters or fewer is appended as it is; a longer one keeps only
                // its last four.
                return StringTable.CachedString86() + (key.Length <= 4 ? key : key.Substring(key.Length - 4));
            }
            // An empty or null key yields the table's placeholder text.
            return StringTable.CachedString87();
        }
        /// <summary>Log value for a time (empty text when unknown).</summary>
        private static string FormatTime(DateTime time) {
            // MinValue means unknown and gets the placeholder text instead of a date.
            if (!(time == DateTime.MinValue)) {
                return time.ToString(StringTable.CachedString88(), CultureInfo.InvariantCulture);
            }
            return StringTable.CachedString89();
        }
        /// <summary>Builds a JSON object from alternating name/value pairs.</summary>
        internal static string BuildJson(params string[] namesAndValues) {
            StringBuilder json = new StringBuilder(StringTable.CachedString90());
            // Reads pairs; with an odd count the last name has no value and is skipped, because i
            // + 1 < length fails for it.
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2) {
                // The comma goes before every pair but the first.
                if (i > 0) {
                    json.Append(',');
                }
                AppendJsonString(json, namesAndValues[i]);
                json.Append(':');
                AppendJsonString(json, namesAndValues[i + 1]);
            }
            return json.Append('}').ToString();
        }
        private static void AppendJsonString(StringBuilder json, string value) {
            json.Append('"');
            // Null is written as an empty JSON string.
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++) {
                char ch = text[index];
                // Quote and backslash are escaped with a backslash.
                if (ch == '"' || ch == '\\') {
                    json.Append('\\').Append(ch);
                } else if (ch < ' ') {
                    StringBuilder escape = json.Append(StringTable.CachedString91());
                    int code = ch;
                    escape.Append(code.ToString(StringTable.CachedString92(), CultureInfo.InvariantCulture));
                } else {
                    json.Append(ch);
                }
            }
            json.Append('"');
        }
        /// <summary>UTC timestamp from the service answer (empty or invalid yields null).</summary>
        private static DateTime? ParseTime(string text) {
            DateTime parsed;
            // Text without an offset is taken as UTC, and text with one is converted to UTC, so
            // every stored time is UTC.
            if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) {
                return new DateTime?(parsed);
            }
            return default(DateTime?);
        }
        /// <summary>Build date from the assembly informational version; falls back
        /// to today's date.</summary>
        internal static DateTime GetBuildDate(Assembly assembly) {
            try {
                AssemblyInformationalVersionAttribute attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
                string version = attribute != null ? attribute.InformationalVersion : string.Empty;
                // Needs the marker plus 13 characters: with the marker at index 10, the length
                // must be at least 23, and characters 15 to 22 are parsed.
                int separator = version.IndexOf(StringTable.CachedString93(), StringComparison.Ordinal);
                DateTime buildDate;
                if (separator >= 0 && version.Length >= separator + 13 && DateTime.TryParseExact(version.Substring(separator + 5, 8), StringTable.CachedString94(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out buildDate)) {
                    return buildDate;
                }
            }
            catch (Exception) {
                // falls back to today's date
            }
            // A missing attribute, marker or invalid date falls back to today's UTC date.
            return DateTime.UtcNow.Date;
        }
        internal static string FormatProductTag(string productName) {
            // The product tag also serves as the cache file name.
            return StringTable.CachedString95() + productName + StringTable.CachedString96();
        }
        /// <summary>File holding the cached license entry.</summary>
        private string CachePath() {
            // One cache file per product under the storage root.
            return host.StorageRoot + StringTable.CachedString97() + FormatProductTag(host.ProductName);
        }
        /// <summary>Keyed checksum: HMAC-SHA256 over the product, device and stored
        /// fields, so an edited or swapped file is not accepted.</summary>
        private string ComputeChecksum(string[] fields) {
            using (HMACSHA256 hmac = new HMACSHA256(HmacKey)) {
                // Product name and device id are part of the hashed text, so a file moved to
                // another device or product fails the check.
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(host.ProductName + StringTable.CachedString98() + CurrentDeviceId() + StringTable.CachedString98() + string.Join(StringTable.CachedString98(), fields)));
                // Capacity for the prefix and two hex digits per byte: 2 + 32 × 2 = 66 for
                // SHA-256.
                StringBuilder hex = new StringBuilder(2 + hash.Length * 2);
                hex.Append(StringTable.CachedString99());
                foreach (byte value in hash) {
                    hex.Append(value.ToString(StringTable.CachedString100(), CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }
        private static byte[] HexToBytes(string hex) {
            // An odd-length string loses its last character, since the length is halved with
            // integer division.
            byte[] bytes = new byte[hex.Length / 2];
            for (int index = 0; index < bytes.Length; index++) {
                bytes[index] = Convert.ToByte(hex.Substring(index * 2, 2), 16);
            }
            return bytes;
        }
        /// <summary>Reads the cached license entry. Any read failure, missing field,
        /// unparseable timestamp or checksum mismatch yields null.</summary>
        private CachedLicense LoadCache() {
            try {
                string text = host.ReadFile.Invoke(this.CachePath());
                if (text == null) {
                    return null;
                }
                Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
                // Lines are split on newline and trailing carriage returns are dropped, so files
                // with either line ending parse.
                foreach (string rawLine in text.Split(new char[]{'\n'})) {
                    string line = rawLine.TrimEnd(new char[]{'\r'});
                    int separator = line.IndexOf('=');
                    // Skips marker-prefixed lines and lines with no name before '='; a repeated
                    // name keeps its last value.
                    if (separator > 0 && !line.StartsWith(StringTable.CachedString101(), StringComparison.Ordinal)) {
                        fields[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
                fields.TryGetValue(StringTable.CachedString41(), out string key);
                fields.TryGetValue(StringTable.CachedString102(), out string activationId);
                fields.TryGetValue(StringTable.CachedString103(), out string deviceId);
                fields.TryGetValue(StringTable.CachedString104(), out string status);
                fields.TryGetValue(StringTable.CachedString105(), out string createdText);
                fields.TryGetValue(StringTable.CachedString106(), out string expiresText);
                fields.TryGetValue(StringTable.CachedString107(), out string validatedText);
                fields.TryGetValue(StringTable.CachedString108(), out string checksum);
                // Field order must match SaveCache exactly; a missing field is hashed as empty, so
                // one missing field changes the checksum.
                string expected = this.ComputeChecksum(new string[]{key ?? string.Empty, activationId ?? string.Empty, deviceId ?? string.Empty, status ?? string.Empty, createdText ?? string.Empty, expiresText ?? string.Empty, validatedText ?? string.Empty});
                // The checksum is checked before any value is parsed, so an edited file is
                // rejected as a whole.
                if (!string.Equals(checksum, expected, StringComparison.Ordinal)) {
                    host.LogInfo.Invoke(this.GetLogName() + StringTable.CachedString109());
                    return null;
                }
                DateTime? created = ParseTime(createdText);
                // An entry needs a key, an activation id and a valid creation time to be usable.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(activationId) || !created.HasValue) {
                    return null;
                }
                CachedLicense entry = new CachedLicense();
                entry.Key = key;
                entry.ActivationId2 = activationId;
                entry.DeviceId = deviceId;
                entry.Status2 = status;
                entry.CreatedAt2 = created.Value;
                entry.ExpiresAt2 = ParseTime(expiresText);
                DateTime? validated = ParseTime(validatedText);
                // A missing validation time becomes MinValue, which IsAnswerFresh never treats as
                // fresh.
                entry.LastValidatedAt = validated.HasValue ? validated.GetValueOrDefault() : DateTime.MinValue;
                return entry;
            }
            catch (Exception) {
                return null;
            }
        }
        /// <summary>Writes the checksummed entry; failures are logged and leave the
        /// state in memory only.</summary>
        private void SaveCache(CachedLicense entry) {
            try {
                // The seven fields are hashed in the same order LoadCache rebuilds them; a missing
                // expiry is stored as empty text.
                string[] fields = new string[]{entry.Key ?? string.Empty, entry.ActivationId2 ?? string.Empty, entry.DeviceId ?? string.Empty, entry.Status2 ?? string.Empty, entry.CreatedAt2.ToString(StringTable.CachedString110(), CultureInfo.InvariantCulture), entry.ExpiresAt2.HasValue ? entry.ExpiresAt2.Value.ToString(StringTable.CachedString110(), CultureInfo.InvariantCulture) : string.Empty, entry.LastValidatedAt.ToString(StringTable.CachedString110(), CultureInfo.InvariantCulture)};
                // Writes a header line with the product name, one name=value line per field, then
                // the checksum, each line ended by the same separator.
                host.WriteFile.Invoke(this.CachePath(), string.Join(StringTable.CachedString98(), new string[]{StringTable.CachedString111() + host.ProductName + StringTable.CachedString112(), StringTable.CachedString113() + fields[0], StringTable.CachedString114() + fields[1], StringTable.CachedString115() + fields[2], StringTable.CachedString116() + fields[3], StringTable.CachedString117() + fields[4], StringTable.CachedString118() + fields[5], StringTable.CachedString119() + fields[6], StringTable.CachedString120() + ComputeChecksum(fields)}) + StringTable.CachedString98());
            }
            catch (Exception ex) {
                // A failed write keeps the accepted state in memory for this run only.
                host.LogWarning.Invoke(this.GetLogName() + StringTable.CachedString121() + ex.Message);
            }
        }
        /// <summary>Removes the cached license entry; a failure is ignored.</summary>
        private void DeleteCache() {
            try {
                // Called under the lock by SetLicenseKey and ApplyAnswer.
                host.DeleteFile.Invoke(this.CachePath());
            }
            catch (Exception) {
                // a stale entry fails its checks on the next read
            }
        }
        /// <summary>Decodes the service's JSON answer; null for an empty or
        /// undecodable body.</summary>
        private static Answer ParseAnswer(string body) {
            // An empty body, as from a 204, yields no answer.
            if (string.IsNullOrEmpty(body)) {
                return null;
            }
            try {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body))) {
                    // Members missing from the JSON stay null.
                    return new DataContractJsonSerializer(typeof(Answer)).ReadObject(stream) as Answer;
                }
            }
            catch (Exception) {
                return null;
            }
        }
        /// <summary>The service's answer. Fields are read from the nested
        /// license_key object when present, otherwise from the top level.</summary>
        [DataContract]
        internal sealed class Answer {
            [DataMember(Name = "activation")]
            public ActivationInfo Activation {
                get;
                set;
            }
            [DataMember(Name = "license_key")]
            public KeyInfo LicenseKey {
                get;
                set;
            }
            /// <summary>
            /// With a license_key object present, the top-level id is taken; otherwise the id of
            /// the nested activation object, or null when neither is present.
            /// </summary>
            internal string ActivationId {
                get {
                    if (LicenseKey == null) {
                        if (Activation == null) {
                            return null;
                        }
                        return Activation.Id;
                    }
                    return Id;
                }
            }

            /// <summary>
            /// The remaining accessors take the value from the nested license_key object when it
            /// exists, otherwise from the same-named top-level member.
            /// </summary>
            internal string StatusOfKey {
                get {
                    if (LicenseKey == null) {
                        return Status;
                    }
                    return LicenseKey.Status;
                }
            }

            internal string CreatedAtOfKey {
                get {
                    if (LicenseKey == null) {
                        return CreatedAt;
                    }
                    return LicenseKey.CreatedAt;
                }
            }

            internal string ExpiresAtOfKey {
                get {
                    if (LicenseKey == null) {
                        return ExpiresAt;
                    }
                    return LicenseKey.ExpiresAt;
                }
            }

            internal string OrganizationIdOfKey {
                get {
                    if (LicenseKey == null) {
                        return OrganizationId;
                    }
                    return LicenseKey.OrganizationId;
                }
            }

            internal string BenefitIdOfKey {
                get {
                    if (LicenseKey == null) {
                        return BenefitId;
                    }
                    return LicenseKey.BenefitId;
                }
            }

            [DataMember(Name = "id")]
            public string Id { get; set; }
            [DataMember(Name = "status")]
            public string Status { get; set; }
            [DataMember(Name = "created_at")]
            public string CreatedAt { get; set; }
            [DataMember(Name = "expires_at")]
            public string ExpiresAt { get; set; }
            [DataMember(Name = "organization_id")]
            public string OrganizationId { get; set; }
            [DataMember(Name = "benefit_id")]
            public string BenefitId { get; set; }
        }

        /// <summary>The license_key object of the service's answer.</summary>
        [DataContract]
        internal sealed class KeyInfo {
            [DataMember(Name = "status")]
            public string Status { get; set; }
            [DataMember(Name = "created_at")]
            public string CreatedAt { get; set; }
            [DataMember(Name = "expires_at")]
            public string ExpiresAt { get; set; }
            [DataMember(Name = "organization_id")]
            public string OrganizationId { get; set; }
            [DataMember(Name = "benefit_id")]
            public string BenefitId { get; set; }
        }

        /// <summary>The activation object of the service's answer: only its id is read.</summary>
        [DataContract]
        internal sealed class ActivationInfo {
            [DataMember(Name = "id")]
            public string Id { get; set; }
        }

        /// <summary>Host environment: identity, file I/O, HTTP transport, logging and time.</summary>
        internal sealed class HostEnvironment {
            /// <summary>Returns the text, or null when the file is absent.</summary>
            internal Func<string, string> ReadFile = path => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            /// <summary>
            /// Creates the parent directory first, then writes the whole text as UTF-8 without a
            /// byte-order mark.
            /// </summary>
            internal Action<string, string> WriteFile = (path, text) => {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(path, text, new UTF8Encoding(false));
            };
            /// <summary>
            /// Deleting an absent file is a no-op.
            /// </summary>
            internal Action<string> DeleteFile = path => {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            };
            /// <summary>
            /// No default: a null delegate makes CurrentDeviceId use its fallback id.
            /// </summary>
            internal Func<string> GetDeviceId;
            /// <summary>
            /// No default: a null delegate makes Post report status 0, so every pass counts as a
            /// failed call.
            /// </summary>
            internal Func<string, string, HttpResult> HttpPost;

            internal string ProductName;
            internal string DisplayName;
            internal string InstanceName;
            /// <summary>
            /// A non-empty value turns licensing on; it is also sent with every service call and
            /// compared with the answer's organization id.
            /// </summary>
            internal string LicenseKey2;
            /// <summary>
            /// Sent on validation and compared with the answer's benefit id.
            /// </summary>
            internal string BenefitId2;
            /// <summary>
            /// Date used for the expiry check; it is separate from Clock, which drives freshness,
            /// grace and throttles.
            /// </summary>
            internal DateTime CurrentDate;
            internal string StorageRoot;
            internal string ApiBaseUrl = StringTable.CachedString409();
            /// <summary>
            /// The default log sinks discard messages, so calls never need a null check unless the
            /// host sets them to null.
            /// </summary>
            internal Action<string> LogInfo = message => { };

            internal Action<string> LogWarning = message => { };

            /// <summary>
            /// Default clock is UTC, matching the UTC times parsed from the service and stored in
            /// the cache.
            /// </summary>
            internal Func<DateTime> Clock = () => DateTime.UtcNow;
            /// <summary>Whether the background validation thread runs.</summary>
            internal bool BackgroundChecksEnabled = true;
        }

        /// <summary>Stored accepted answer for a License Key and device.</summary>
        private sealed class CachedLicense {
            /// <summary>
            /// Stored and compared as entered, after trimming and capping.
            /// </summary>
            internal string Key;
            internal string ActivationId2;
            internal string DeviceId;
            internal string Status2;
            /// <summary>
            /// Falls back to the clock time at acceptance when the service gave no creation time.
            /// </summary>
            internal DateTime CreatedAt2;
            /// <summary>
            /// MinValue when unknown, which makes the answer count as stale.
            /// </summary>
            internal DateTime LastValidatedAt;
            /// <summary>
            /// Null when the service gave none, in which case GetExpiry uses creation plus 365
            /// days.
            /// </summary>
            internal DateTime? ExpiresAt2;
        }

        /// <summary>One service call's status and body.</summary>
        internal struct HttpResult {
            internal int StatusCode;       // HTTP status; 0 when no answer could be used
            internal string Body;          // response body
            internal string ErrorMessage;  // transport error message
        }
    }
}
