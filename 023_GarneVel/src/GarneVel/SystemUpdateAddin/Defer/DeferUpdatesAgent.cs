using System;
using Common.tvt_util;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;

namespace GarneVel.SystemUpdateAddin.Defer
{
    /// <summary>
    /// Deferral of forced-reboot installs (commercial app only): the group policy
    /// (HKLM\SOFTWARE\Policies\Evritra\SystemUpdate: DeferUpdate = 1, DeferTime in minutes,
    /// DeferLimit) allows the user to postpone an install DeferLimit times by DeferTime each; the
    /// deferrals left are counted in HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Defer, DeferCounter.
    /// </summary>
    public class DeferUpdatesAgent
    {
        private const string CounterKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\SystemUpdateAddin\Defer";
        private const string CounterValue = "DeferCounter";
        private readonly IRegistryQuery _Registry;
        private readonly bool _IsCommercial;

        private DeferUpdatesAgent(IRegistryQuery registry, bool isCommercial)
        {
            _Registry = registry;
            _IsCommercial = isCommercial;
        }

        public static DeferUpdatesAgent Create(IEnvironmentUtilitiesWrapper environmentUtilities) =>
            new DeferUpdatesAgent(new RegistryHelper(), environmentUtilities.IsVantageLEInstalled());

        private uint? Policy(string name) => uint.TryParse(_Registry.QueryValue(ADPolicyAgent.PolicyKey, name, false), out var value) ? value : (uint?)null;

        public bool DeferUpdateEnabled => _IsCommercial && Policy("DeferUpdate") == 1;

        public uint? DeferTime => DeferUpdateEnabled ? Policy("DeferTime") : null;

        public uint? DeferLimit => DeferUpdateEnabled ? Policy("DeferLimit") : null;

        /// <summary>The deferrals left: the limit until the first deferral.</summary>
        public uint? GetDeferCounter() =>
            uint.TryParse(_Registry.QueryValue(CounterKey, CounterValue, false), out var counter) ? counter : DeferLimit;

        public uint? GetDeferAttempt() => DeferUpdateEnabled ? GetDeferCounter() : null;

        public void DecrementDeferCounter()
        {
            var counter = GetDeferCounter() ?? 0;
            _Registry.WriteValue(CounterKey, CounterValue, (counter > 0 ? counter - 1 : 0).ToString(), false, RegistryValueType.String);
        }

        /// <summary>Restarts the count of deferrals.</summary>
        public void Clear() => _Registry.WriteValue(CounterKey, CounterValue, string.Empty, false, RegistryValueType.String);

        /// <summary>Restarts the count and drops the defer task.</summary>
        public void ClearDeferSettings()
        {
            Clear();
            ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
        }

        /// <summary>The defer task runs the scheduled update again at the given time ("s").</summary>
        public void CreateTaskScheduler(string time) => ConfigScheduleTaskSubscription.Execute(new[] { "CREATEDEFER", time });
    }
}
