/*
 * Picks out, from a parsed update configuration, the apps whose filters pass on this device.
 * GetValidSubscription considers only deploy zones that pass their own filter and an optional
 * caller filter on the app group. It collects applicable apps keyed by name. GetAllSubscriptions
 * builds, for every zone that has apps, a map from file name to lower-cased hash, and it does not
 * check the zone's own filter. Both return null for a missing config. On an exception, both log it
 * and return what was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;


namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public static class WebAppConfigExtensions
    {
        public static List<AppComponent> GetValidSubscription(
            this WebAppConfig config,
            Func<AppGroup, bool> groupFilter)
        {
            var validSubscriptions = new Dictionary<string, AppComponent>();
            try
            {
                if (config?.Subscriptions == null)
                {
                    return null;
                }

                foreach (var subscription in config.Subscriptions)
                {
                    if (!subscription.Applicable())
                    {
                        continue;
                    }

                    if (subscription.AppGroup?.Apps == null)
                    {
                        continue;
                    }

                    // A null groupFilter lets every group through.
                    if (groupFilter != null && !groupFilter(subscription.AppGroup))
                    {
                        continue;
                    }

                    validSubscriptions.Clear();
                    foreach (var app in subscription.AppGroup.Apps)
                    {
                        if (app.Applicable())
                        {
                            // Keyed by name, so a later app with the same name replaces an earlier
                            // one.
                            validSubscriptions[app.Name] = app;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while GetValidSubscription. ErrMsg: {e.Message}");
            }

            return validSubscriptions.Values.ToList();
        }

        public static List<Dictionary<string, string>> GetAllSubscriptions(this WebAppConfig config)
        {
            var validSubscriptions = new List<Dictionary<string, string>>();
            try
            {
                if (config?.Subscriptions == null)
                {
                    return null;
                }

                foreach (var subscription in config.Subscriptions)
                {
                    if (subscription.AppGroup?.Apps == null)
                    {
                        continue;
                    }

                    var validGroup = new Dictionary<string, string>();
                    // Only each app's own filter is evaluated here. A zone whose apps all fail
                    // still adds an empty map.
                    foreach (var app in subscription.AppGroup.Apps.Where(app => app.Applicable()))
                    {
                        // Lower-casing stores "AB12" and "ab12" alike. A null Hash throws here and
                        // ends the loop, keeping the groups already added.
                        validGroup[app.FileName] = app.Hash.ToLowerInvariant();
                    }

                    validSubscriptions.Add(validGroup);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while GetValidSubscription. ErrMsg: {e.Message}");
            }

            return validSubscriptions;
        }
    }
}
