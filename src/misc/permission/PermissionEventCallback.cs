/*
 * Pairs a set of permission names with a callback and fires the callback, passing true, once every
 * permission checks as granted against the main activity. TryCallback reports whether it fired, so
 * the queue can keep or drop the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.Core.Content;

namespace PeldaTro.misc.permission
{
    internal class PermissionEventCallback
    {
        public List<string> allPermissions { get; }
        public Callback callbackMethod;

        public PermissionEventCallback(string[] permissions) : this(permissions, null)
        {
            
        }
        
        public PermissionEventCallback(string[] permissions, Callback callback)
        {
            this.allPermissions = permissions.ToList();
            this.callbackMethod = callback;
        }

        public bool HasAllPermissions()
        {
            // Counts the permissions whose check returns -1, Android's denied value. An empty list
            // therefore counts as fully granted and fires at once.
            return allPermissions
                .Where(p => (int)ContextCompat.CheckSelfPermission(solvelor.PeldaTro.Main.MainActivity, p) == -1)
                .Count() == 0;
        }
        
        public bool TryCallback()
        {
            if (HasAllPermissions())
            {
                Callback();
                    
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// The callback always receives true. Its exceptions are written to the console, so
        /// TryCallback still returns true and NotifyChange drops the entry without its loop
        /// stopping.
        /// </summary>
        private void Callback()
        {
            try
            {
                callbackMethod?.Invoke(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
