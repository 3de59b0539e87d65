/*
 * Runs Focus mode by launching a signed helper executable from the assembly directory and
 * controlling it through an outbound anonymous pipe. Enabling starts a session with a timer, and
 * disabling writes a single end byte to the pipe. The process exit handler clears state and
 * switches the mode off when the exit code is 0. _focusProcess and _pipe are shared by these paths
 * and the exit event, so every access to them happens under _lock. Settings updates cover the
 * timer, the blocking switch and the blocked-domain list, and while the mode is enabled they
 * start, stop or refresh the browser monitor.
 */
using BrivoRix.Common;
using BrivoRix.PayloadTypes;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Action = System.Action;

namespace BrivoRix.ContractHandlers.Focus
{
    public class FocusContract : BaseModeContract<FocusModeSettings, FocusModeMetrics>
    {
        /// <summary>
        /// Session length passed to the helper when Settings.Timer is null; it is also the initial
        /// Timer value.
        /// </summary>
        private const int DefaultTimer = 30;

        /// <summary>
        /// Byte written on the pipe to ask the running helper to end its session.
        /// </summary>
        private const byte EndFocusSession = 1;
        private readonly IBrowserMonitor _browserMonitor;
        private readonly object _lock = new object();

        /// <summary>
        /// Current helper process and the pipe whose client handle it was given. Both are replaced
        /// on each start and cleared by the exit handler.
        /// </summary>
        private Process _focusProcess;
        private AnonymousPipeServerStream _pipe;


        public FocusContract(IStorage storage, IBrowserMonitor browserMonitor)
            : base(AdaptiveMode.Focus, storage)
        {
            _browserMonitor = browserMonitor;
            // If the mode is already enabled when the contract is built, the helper is relaunched
            // with "resume", which carries no interval.
            if (Enabled)
            {
                ResumeFocus();
            }
        }

        protected override void Enable(bool enable)
        {
            if (enable)
            {
                // Example: with Timer null, the helper is started with interval 30.
                StartFocus(Settings.Timer.GetValueOrDefault(DefaultTimer));
            }
            else
            {
                StopFocus();
            }
        }

        protected override FocusModeSettings GetDefaultSettings()
        {
            return new FocusModeSettings
            {
                Timer = DefaultTimer,
                BlockEnabled = false,
                Domains = SetDefaultBlockedDomains()
            };
        }

        protected override FocusModeSettings SettingsDeserialize(string source)
        {
            return Evritra.VantageService.Utilities.SerializeUtil.Serialization<FocusModeSettings>.FromJson(source);
        }

        /// <summary>
        /// Each helper writes to current only when its incoming value is non-null and differs, and
        /// then sets hasUpdate. The result is therefore true if any of the three parts was updated.
        /// </summary>
        protected override bool ModifySettings(FocusModeSettings settings, ref FocusModeSettings current, string clientId, ref bool stopDefaultScan)
        {
            bool hasUpdate = false;
            OnTimerUpdated(settings.Timer, clientId, ref current, ref hasUpdate);
            OnDistractingDomainsUpdated(settings.BlockEnabled, ref current, ref hasUpdate);
            OnBlockedDomainsUpdated(settings.Domains, ref current, ref hasUpdate);

            return hasUpdate;
        }


        private void StartFocus(int interval)
        {
            // The {0} placeholder is filled later with the pipe's client handle. For interval 30,
            // the arguments become "start", the handle, and "30".
            StartWithCommand("start {0} " + interval.ToString());
        }

        private void ResumeFocus()
        {
            StartWithCommand("resume {0}");
        }

        /// <summary>
        /// Exceptions, including from Process.Start, are logged by message and swallowed; a missing
        /// file returns early after logging.
        /// </summary>
        private void StartWithCommand(string command)
        {
            try
            {
                LogUtil.Logger.Trace("command is " + command);
                // The lock keeps a concurrent exit handler from seeing a half-replaced process and
                // pipe pair.
                lock (_lock)
                {
                    string filePath = Path.Combine(AdaptiveModesEnvironment.AssemblyDirectory.FullName, "EvritraAdaptiveModes.Focus.exe");
                    if (!File.Exists(filePath))
                    {
                        LogUtil.Logger.Error("Focus exe is deleted.");
                        return;
                    }

                    // Only a file whose signature check returns TrustCert or
                    // TrustCertWithMultiCerts is launched; any other status logs an error and
                    // starts nothing.
                    TrustStatus trustStatus = FileValidator.GetTrustStatus(filePath);
                    switch (trustStatus)
                    {
                        case TrustStatus.TrustCert:
                        case TrustStatus.TrustCertWithMultiCerts:
                            // The client end is inheritable and UseShellExecute is false, so the
                            // child process can use the handle string passed on its command line.
                            _pipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
                            _focusProcess = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = filePath,
                                    Arguments = string.Format(command, _pipe.GetClientHandleAsString()),
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                },
                                EnableRaisingEvents = true
                            };
                            // Exited fires only because EnableRaisingEvents is set, and the
                            // handler is attached before Start so an early exit is not missed.
                            _focusProcess.Exited += OnProcessExited;
                            // Blocking follows the stored settings. The monitor is started before
                            // the helper and stopped by the exit handler.
                            if (Settings.BlockEnabled ?? false)
                            {
                                _browserMonitor.Start(GetDomainList(Settings.Domains));
                            }
                            // Keep-alive is requested once per launch and cancelled once per exit
                            // in OnProcessExited.
                            AddinEnvironment.RequestKeepAlive();

                            _focusProcess.Start();
                            break;
                        default:
                            LogUtil.Logger.Error("Focus exe is replaced.");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("StartFocus - " + e.Message);
            }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            var process = sender as Process;
            // A process other than the current one was replaced by a later start. It is disposed
            // and its keep-alive cancelled without touching the current session or the mode state.
            lock (_lock)
            {
                if (process != _focusProcess)
                {
                    process?.Dispose();
                    AddinEnvironment.CancelKeepAlive();
                    return;
                }
            }
            _browserMonitor.Stop();
            var exitCode = process?.ExitCode;

            LogUtil.Logger.Trace($"exitCode is {exitCode}");
            // Exit code 0 turns the mode off; any other exit code leaves the enabled state
            // unchanged.
            if (exitCode == 0)
            {
                SetModeState(false);
            }

            // Nulling both fields makes StopFocus do nothing until the next start.
            lock (_lock)
            {
                _pipe?.Dispose();
                _focusProcess?.Dispose();
                _pipe = null;
                _focusProcess = null;
            }
            AddinEnvironment.CancelKeepAlive();
        }

        private void StopFocus()
        {
            lock (_lock)
            {
                // HasExited == false is false both when no process exists and when it has ended,
                // so the byte goes only to a live helper; cleanup is left to the exit handler.
                if (_focusProcess?.HasExited == false)
                {
                    _pipe?.WriteByte(EndFocusSession);
                }
            }
        }

        private void OnTimerUpdated(int? value, string clientId, ref FocusModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.Timer != value)
                {
                    hasUpdate = true;
                    settings.Timer = value;
                }
            }
        }

        /// <summary>
        /// Metrics.DistractingDomains holds the UTC ticks at which blocking was turned on. Turning
        /// blocking off reports the elapsed duration and clears the stamp, and the metrics are
        /// saved in both cases.
        /// </summary>
        private void OnDistractingDomainsUpdated(bool? value, ref FocusModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.BlockEnabled != value)
                {
                    hasUpdate = true;
                    settings.BlockEnabled = value;
                    var telemetry = new TelemetryModel()
                    {
                        FeatureName = "Distracting Domains",
                        Value = (settings.BlockEnabled == true) ? "On" : "Off"
                    };

                    if (value == true)
                    {
                        Metrics.DistractingDomains = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemetry.Duration = TelemetryHelper.GetDuration(Metrics.DistractingDomains);
                        Metrics.DistractingDomains = null;
                    }

                    Storage.SetMetrics(AdaptiveMode.Focus, Metrics);
                    TelemetryHelper.SendTelemetry(telemetry);
                    // The monitor is touched only while the mode is enabled; otherwise the new
                    // switch is applied by the next start.
                    if (Enabled)
                    {
                        if (settings.BlockEnabled == true)
                        {
                            _browserMonitor.Start(GetDomainList(settings.Domains));
                        }
                        else
                        {
                            _browserMonitor.Stop();
                        }
                    }
                }
            }
        }

        private void OnBlockedDomainsUpdated(IEnumerable<BlockedDomain> value, ref FocusModeSettings settings, ref bool hasUpdate)
        {
            // Null or empty input leaves the settings unchanged. Like the other early returns
            // below, this does not set hasUpdate.
            if (value == null || !value.Any() || (settings.Domains?.Count == DefaultTimer && value.Any(x => !x.Id.HasValue)))
            {
                return;
            }

            // An entry without an Id is an add request, and only the first such entry is
            // processed.
            var newDomain = value.FirstOrDefault(d => !d.Id.HasValue);
            if (newDomain != null)
            {
                // A null Url skips validation; otherwise the Url must match the regex and be at
                // most 2048 characters.
                if (newDomain.Url != null && (!DomainUtil.ValidateUrlWithRegex(newDomain.Url) || newDomain.Url.Length > 2048))
                {
                    return;
                }
                //url duplicate
                if (settings.Domains?.Count(x => x.Url == newDomain.Url) > 0)
                {
                    return;
                }

                // The new Id is the last entry's Id plus one, or 1 for an empty list. With the
                // defaults (Ids 1 to 4), an added domain gets Id 5 and starts enabled.
                newDomain.Id = settings.Domains?.Count > 0 ? settings.Domains?.LastOrDefault()?.Id + 1 : 1;
                newDomain.Enable = true;
                settings.Domains?.Add(newDomain);
            }
            else
            {
                // Entries identical to a stored one in Id, Url, Enable and Deleted are skipped.
                // The first entry that differs is applied and the loop stops, so one request
                // changes at most one domain.
                foreach (var domain in value)
                {
                    var oldDomain = settings.Domains.FirstOrDefault(d => d.Id == domain.Id && d.Url == domain.Url && d.Enable == domain.Enable && d.Deleted == domain.Deleted);
                    if (oldDomain == null)
                    {
                        if (domain.Url != null && (!DomainUtil.ValidateUrlWithRegex(domain.Url) || domain.Url.Length > 2048))
                        {
                            return;
                        }

                        if (settings.Domains?.Count != 0)
                        {
                            var origin = settings.Domains?.SingleOrDefault(x => x.Id == domain.Id);
                            if (origin != null)
                            {
                                // Changes are chosen in this order: Deleted true removes the
                                // entry; otherwise a differing Enable is copied; otherwise the Url
                                // is replaced unless another entry already has it.
                                if (domain.Deleted == true)
                                {
                                    settings.Domains?.Remove(settings.Domains.SingleOrDefault(x => x.Id == domain.Id));
                                    break;
                                }
                                if (domain.Enable != null && domain.Enable != origin.Enable)
                                {
                                    origin.Enable = domain.Enable;
                                    break;
                                }
                                if (settings.Domains?.SingleOrDefault(x => x.Id != domain.Id && x.Url == domain.Url) != null)
                                {
                                    return;
                                }
                                origin.Url = domain.Url;
                                break;
                            }
                        }
                        // An entry whose Id is not in the list, or any differing entry when the
                        // list is empty, ends processing with no update.
                        return;
                    }
                }
            }

            // The refreshed list of enabled domains reaches the browser monitor only during an
            // enabled session with blocking on.
            if (Enabled && (settings.BlockEnabled ?? false))
            {
                _browserMonitor.ResetBlackDomains(GetDomainList(settings.Domains));
            }

            // Reached after an add, after one applied edit, or when every entry matched a stored
            // one.
            hasUpdate = true;
        }

        private IEnumerable<string> GetDomainList(IEnumerable<BlockedDomain> domains)
        {
            // Only enabled entries are kept, and each Url is reduced by DomainUtil.ParseDomain.
            // The query is deferred, so it runs when the monitor enumerates it.
            if (domains == null) return null;

            return domains
                .Where(x => x.Enable == true)
                .Select(s => DomainUtil.ParseDomain(s.Url));
        }

        private List<BlockedDomain> SetDefaultBlockedDomains()
        {
            // Four defaults with Ids 1 to 4, all disabled, so nothing is blocked until an entry is
            // enabled.
            return new List<BlockedDomain>()
            {
                 new BlockedDomain(){ Deleted = false, Enable = false, Id = 1, Url = "youtube.com" },
                 new BlockedDomain(){ Deleted = false, Enable = false, Id = 2, Url = "twitter.com" },
                 new BlockedDomain(){ Deleted = false, Enable = false, Id = 3, Url = "instagram.com" },
                 new BlockedDomain(){ Deleted = false, Enable = false, Id = 4, Url = "facebook.com" }
            };
        }
    }
}
