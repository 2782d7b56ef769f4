/*
 * Keeps a static list of callbacks that wait on permissions. A registration fires at once when all
 * its permissions are granted and is queued otherwise. NotifyChange retries each queued entry and
 * drops those that fire.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Provider;
using AndroidX.Core.App;
using AndroidX.Core.Content;

namespace PeldaTro.misc.permission
{
    internal class PermissionEvent
    {
        private static List<PermissionEventCallback> events = new List<PermissionEventCallback>();

        public static void OnPermissionGranted(string permission, Callback callback)
        {
            OnPermissionGranted(new[] { permission }, callback);
        }
        
        public static void OnPermissionGranted(string[] permissions, Callback callback)
        {
            var cb = new PermissionEventCallback(permissions, callback);

            if (!cb.TryCallback()) events.Add(cb);
        }

        internal static void NotifyChange()
        {
            // Loops over a copy because entries that fire are removed from the list during the
            // loop.
            foreach (var cb in events.ToList())
            {
                if (cb.TryCallback())
                    events.Remove(cb);
            }
        }
    }
}
