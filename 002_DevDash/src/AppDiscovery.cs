/*
 * Rebuilds the in-memory list of discovered web apps inside a traced operation, using the
 * discovery delegate from PrefixEventManager. Each app is keyed by its app and site ids, and apps
 * missing from the name cache are saved to disk and, when SignalR is connected, registered with
 * the client.
 */
using System.Collections.Generic;
using PrileRix.Core;
using PrileRix.Core.Models;
using StackifyLib;
using DevDash.PelleVik;

namespace DevDash
{
  public class AppDiscovery
  {
    public static bool UsingStackifyLib;
    public static bool UsingNLog;
    public static bool UsingLog4Net;

    public static void DiscoverWebApps(bool force)
    {
      // Without a discovery delegate the whole run is skipped.
      if (PrefixEventManager.DiscoverApps == null)
        return;

      ProfileTracer.CreateAsOperation("Discover Web Apps").Exec(() =>
      {
        Log.Debug("Starting App discovery");

        var signalr = PrefixEventManager.SignalR_Client.Invoke(null);

        var discovery = PrefixEventManager.DiscoverApps.Invoke(force);
        if (discovery != null)
        {
          Log.Debug($"Found {discovery?.Count} web apps");

          var cache = AppConfigNameCache.Instance;


          // The clear sits inside the null check, so a null discovery result leaves the previous
          // entries in place.
          ProfilerSettings.CachedWebApps.Clear();
          discovery?.ForEach(x =>
          {
            // Example: app id 3 and site id 1 give the key 3-1.
            var id = x.Z04_AppID + "-" + x.Z03_SiteID;
            if (cache.GetFromCache(id) == null)
            {
              cache.SaveToDisk(new AppConfigName
              {
                Name = x.Z01_DisplayName,
                Id = id,
                PhysicalPath = x.PhysicalPath,
                ApplicationType = "IIS"
              }, true);
              if (PrefixEventManager.IsSignalRConnected.Invoke() && signalr != null)
              {
                // Registration happens only when the entry is first saved, since later runs find
                // it in the cache.
                signalr.registerApplication(id, x.PhysicalPath, x.Z01_DisplayName, "IIS");
              }
            }
            // With duplicate keys the first app found is kept.
            ProfilerSettings.CachedWebApps.TryAdd(id, x);
          });
        }
      });
    }
  }
}
