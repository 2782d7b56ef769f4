/*
 * Runs Android runtime permission requests one at a time. A request object keeps the permissions
 * still missing. The static requester then either reports success at once, queues the object while
 * a system dialog is open, or gives it a numeric id, asks the system and stores it under that id.
 * The activity's result passes into OnRequestPermissionsResult, which finds the object and either
 * reports success, asks for the next permission after a rationale toast, or reports failure.
 * Reporting to the caller through Callback also dequeues and starts the next waiting request, so
 * the queue advances only at that step.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Java.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarneMex;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using PeldaTro.CustomViews;
using solvelor.PeldaTro;

namespace PeldaTro.misc.permission
{
    class PermissionRequestCallback
    {

        /// <summary>
        /// The constructor's permissions that were not granted at construction time;
        /// HasAllPermissions checks this list.
        /// </summary>
        public List<String> allPermissions { get;}

        /// <summary>
        /// Working list that shrinks as permissions are answered in OnRequestPermissionsResult.
        /// </summary>
        public List<String> permissions { get; }

        public bool required { get; }

        /// <summary>
        /// Starts true and is overwritten in PermissionRequester.Request with the rationale flag of
        /// the first missing permission. It is later passed to the callback for non-required
        /// requests.
        /// </summary>
        public bool allowed { get; set; }

        public Callback callbackMethod;

        public PermissionRequestCallback(string[] permissions) : this(permissions, null, true)
        {
        }

        public PermissionRequestCallback(string[] permissions, Callback callback, bool required)
        {
            allPermissions = permissions.ToList();
            // Granted permissions are dropped, so asking for A and B with A already granted leaves
            // only B.
            allPermissions.RemoveAll(item => Main.MainActivity.CheckCallingOrSelfPermission(item) == Android.Content.PM.Permission.Granted);
            // A separate list, so removals from permissions leave allPermissions intact.
            this.permissions = allPermissions.Select(item => (String)item.Clone()).ToList<String>();
            callbackMethod = callback;
            this.required = required; 
            this.allowed = true;
        }

        public bool HasAllPermissions()
        {
            // True when none of the missing permissions is currently Denied. An empty list also
            // gives true.
            return (allPermissions.Where(p => (int)AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Main.MainActivity, p) == (int)Android.Content.PM.Permission.Denied).Count() == 0);
        }

        public void Request(int id)
        {
            List<string> request = new List<string>();
            List<string> rationales = new List<string>();

            // Non-required requests ask for all remaining permissions at once. Required ones ask
            // directly only for permissions without a pending rationale.
            if (!this.required)
            {
                //Request non required permissions
                request = permissions;
            }
            else
            {
                request = permissions.Where(p => !ActivityCompat.ShouldShowRequestPermissionRationale(Main.MainActivity, p)).ToList();
                rationales = permissions.Where(p => ActivityCompat.ShouldShowRequestPermissionRationale(Main.MainActivity, p)).ToList();
            }
            if(request.Count > 0) 
            { 
                ActivityCompat.RequestPermissions(Main.MainActivity, request.ToArray(), id);
            }

            // When every required permission has a rationale pending, only the first rationale
            // toast is shown, and that permission is asked for after it.
            if(request.Count == 0 && rationales.Count > 0) 
            {
                this.ShowRationale(rationales[0], id);
            }
        }

        public void ShowRationale(string permission, int id)
        {
            this.ShowPopup(PermissionRequester.getRationale(permission), (allowed) =>
            {
                ActivityCompat.RequestPermissions(Main.MainActivity, new[] { permission }, id);
            });
        }

        /// <summary>
        /// The toast runs on the UI thread. A new thread waits 3 seconds and then invokes the
        /// callback with true, so the system dialog follows the toast.
        /// </summary>
        public void ShowPopup(string text, Callback callback)
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                Android.Widget.Toast.MakeText(Main.MainActivity, text, Android.Widget.ToastLength.Long).Show();
            });

            new Thread(new ThreadStart(() =>
            {
                // Gives this background thread its own Looper before the callback runs on it.
                Looper.Prepare();
                Thread.Sleep(3000);
                callback.Invoke(true);
            })).Start();
        }

        /// <summary>
        /// Exceptions from the caller's callback are printed and not rethrown, so the queue step
        /// below still runs.
        /// </summary>
        public void Callback(Boolean allowed = true)
        {
            try
            {
                if (callbackMethod != null)
                {
                    callbackMethod(allowed);
                }
            }
            catch(Exception ex) 
            { 
                //We do our best to catch possible errors 
                Console.WriteLine(ex);
            }

            // The next queued request starts here even when this one failed, so queued requests
            // advance only when an earlier one reports back.
            if (PermissionRequester.permissionRequestQueue.Count() > 0)
            {
                PermissionRequestCallback callback = PermissionRequester.permissionRequestQueue.Dequeue();
                PermissionRequester.Request(callback);
            }
        }
    }

    class PermissionRequester
    {
        /// <summary>
        /// Requests that arrive while a system dialog is open. Each Callback call drains at most
        /// one of them.
        /// </summary>
        protected internal static Queue<PermissionRequestCallback> permissionRequestQueue = new Queue<PermissionRequestCallback>();
        /// <summary>
        /// Set just before asking the system and cleared by any result with a known code. While it
        /// is set, new requests are queued.
        /// </summary>
        private static bool permissionPopupOpen = false;

        private static Dictionary<string, string> rationales = new Dictionary<string, string>();

        public static void SetReationale(string permission, string rationale)
        {
            rationales[permission] = rationale;
        }

        public static string getRationale(string permission)
        {
            // Permissions with no registered rationale get the need_permission text.
            return rationales.GetValueOrDefault(permission, ProgramManager.MainHandler.GetStringByKeyName("need_permission"));
        }

        public static bool hasPermission(string permission)
        {
            return hasPermission(new string[] { permission });
        }

        public static bool hasPermission(string[] permissions)
        {
            // An empty array gives true.
            return permissions.Where(p => (int)AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Main.MainActivity, p) == (int)Android.Content.PM.Permission.Denied).Count() == 0;
        }

        public static void Request(string permission, Callback callback = null, bool required = true)
        {
            Request(new PermissionRequestCallback(new[] { permission }, callback, required));
        }

        public static void Request(string[] permissions, Callback callback = null, bool required = true)
        {
            Request(new PermissionRequestCallback(permissions, callback, required));
        }

        protected internal static void Request(PermissionRequestCallback request)
        {
            // Below API 23 permissions are granted at install, so the callback runs at once with
            // true.
            if ((int)Android.OS.Build.VERSION.SdkInt < 23)
            {
                //We don't need this permission.
                request.HasAllPermissions();
                request.Callback(true);
                return;
            }

            if (request.HasAllPermissions())
            {
                request.Callback(true);
                return;
            } else if (permissionPopupOpen)
            {
                permissionRequestQueue.Enqueue(request);
                return;
            }

            permissionPopupOpen = true;
            // allPermissions is non-empty here, because HasAllPermissions just returned false.
            request.allowed = ActivityCompat.ShouldShowRequestPermissionRationale(Main.MainActivity, request.allPermissions[0]);
            // Ids start at 0 and grow by one per request. Each id serves as both the request code
            // and the key of the stored object.
            var id = idCounter++;
            request.Request(id);
            requestCallbacks.Add(id, request);
        }

        private static int idCounter = 0;
        private static Dictionary<int, PermissionRequestCallback> requestCallbacks = new Dictionary<int, PermissionRequestCallback>();
        /// <summary>
        /// Unknown codes are ignored and leave permissionPopupOpen unchanged.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (!requestCallbacks.ContainsKey(requestCode))
            {
                Console.WriteLine("Warning recieved unknown request code: " + requestCode + " (ignoring)");
                return;
            }
            permissionPopupOpen = false;

            //Remove the ones that were just asked
            PermissionRequestCallback callback = requestCallbacks[requestCode];
            callback.permissions.RemoveAll(p => permissions.Contains(p));
            // When everything is granted, the entry is removed and the caller gets true.
            if (callback.HasAllPermissions())
            {
                requestCallbacks.Remove(requestCode);
                callback.Callback(true);
            }
            else if (!callback.required)
            {
                // Non-required: while permissions remain, only the first is dropped and the entry
                // stays stored. Once none remain, the callback runs with allowed only if the first
                // answered permission has no rationale pending, and the entry is removed.
                if (callback.permissions.Count > 0)
                {

                    //Remove this one from the list
                    string permission = callback.permissions[0];
                    callback.permissions.Remove(permission);
                }
                else if (callback.permissions.Count == 0)
                {
                    if (!ActivityCompat.ShouldShowRequestPermissionRationale(Main.MainActivity, permissions[0]))
                    {
                        // We should be ready to call the callback now.
                        callback.Callback(callback.allowed);
                    }
                    requestCallbacks.Remove(requestCode);
                }
            }
            else if (callback.required)
            {
                // Check if we still have permissions to ask
                if (callback.permissions.Count > 0)
                {
                    // Take the next one
                    string permission = callback.permissions[0];
                    // Required: the next remaining permission is asked for again under the same
                    // request code, after its rationale toast.
                    callback.permissions.Remove(permission);
                    callback.ShowRationale(permission, requestCode);
                }
                else
                {
                    // With nothing left to ask, a failure toast is shown, the entry is removed and
                    // the caller gets false.
                    Android.Widget.Toast.MakeText(Main.MainActivity, ProgramManager.MainHandler.GetStringByKeyName("could_not_perform_insufficient_permissions"), Android.Widget.ToastLength.Long).Show();
                    requestCallbacks.Remove(requestCode);
                    callback.Callback(false);
                }
            }

            // Runs after every result with a known code, whichever branch was taken.
            PermissionEvent.NotifyChange();
        }

        public static bool PermissionRequestActive()
        {
            // True while a system dialog is pending or any request waits in the queue.
            return PermissionRequester.permissionRequestQueue.Count() > 0 || permissionPopupOpen;
        }

    }
}
