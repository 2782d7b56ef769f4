/*
 * Manages three power wake locks: full, which keeps the screen on and wakes it; partial, which
 * keeps the CPU running; and proximity screen-off. They are stored in static fields, so every
 * instance shares them, and each construction creates new locks and overwrites those fields. Every
 * acquire and release is posted to Main.MainActivity's UI thread and returns before the lock
 * changes. Each one checks that the lock exists and checks IsHeld, so repeated calls do nothing.
 * The full lock also adds or clears window flags that let the activity appear over the lock
 * screen.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using solvelor.PeldaTro;

namespace PeldaTro.SoftphoneManager
{
    public class WakeLocks
    {
        /// <summary>
        /// These fields are null until a constructor runs, which is why every method checks for
        /// null.
        /// </summary>
        static PowerManager.WakeLock fullWakeLock;
        static PowerManager.WakeLock partialWakeLock;
        static PowerManager.WakeLock proximityWakeLock;
        static PowerManager pm;

        public WakeLocks()
        {
            pm = (PowerManager)Application.Context.ApplicationContext.GetSystemService(Context.PowerService);
            // AcquireCausesWakeup turns the screen on when the lock is acquired, rather than only
            // keeping an already lit screen on.
            fullWakeLock = pm.NewWakeLock(WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup, "full wake lock");
            partialWakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "partial wake lock");
            // ProximityScreenOff turns the screen off while the proximity sensor reports an object
            // near it.
            proximityWakeLock = pm.NewWakeLock(WakeLockFlags.ProximityScreenOff, "proximity screen off");
        }

        public void FullWakeLockAcquire()
        {
            // Window flags are changed here, so the work must run on the UI thread.
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (fullWakeLock == null)
                    return;

                // Wake locks are reference-counted by default. Without this check, two acquires
                // would need two releases.
                if (!fullWakeLock.IsHeld)
                {
                    Console.WriteLine("FullWakeLockAcquire");
                    // These flags let the activity show over the keyguard while the screen is
                    // woken.
                    Main.MainActivity.Window.AddFlags(WindowManagerFlags.DismissKeyguard);
                    Main.MainActivity.Window.AddFlags(WindowManagerFlags.ShowWhenLocked);
                    fullWakeLock.Acquire();
                }
            });
        }
        public void FullWakeLockRelease()
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (fullWakeLock == null)
                    return;

                if (fullWakeLock.IsHeld)
                {
                    Console.WriteLine("FullWakeLockRelease");
                    // The lock is released first, then the lock-screen flags added at acquire time
                    // are cleared.
                    fullWakeLock.Release();
                    Main.MainActivity.Window.ClearFlags(WindowManagerFlags.DismissKeyguard);
                    Main.MainActivity.Window.ClearFlags(WindowManagerFlags.ShowWhenLocked);
                }
            });
        }

        //Execute in UI thread
        public void PartialWakeLockAcquire()
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (partialWakeLock == null)
                    return;

                if (!partialWakeLock.IsHeld)
                {
                    Console.WriteLine("PartialWakeLockAcquire");
                    partialWakeLock.Acquire();
                }
            });
        }

        //Execute in UI thread
        public void PartialWakeLockRelease()
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (partialWakeLock == null)
                    return;

                if (partialWakeLock.IsHeld)
                {
                    Console.WriteLine("PartialWakeLockRelease");
                    partialWakeLock.Release();
                }
            });
        }

        //Execute in UI thread
        public void ProximityWakeLockAcquire()
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (proximityWakeLock == null)
                    return;

                if (!proximityWakeLock.IsHeld)
                {
                    Console.WriteLine("ProximityWakeLockAcquire");
                    proximityWakeLock.Acquire();
                }
            });
        }

        //Execute in UI thread
        public void ProximityWakeLockRelease()
        {
            Main.MainActivity.RunOnUiThread(() =>
            {
                if (proximityWakeLock == null)
                    return;

                if (proximityWakeLock.IsHeld)
                {
                    Console.WriteLine("ProximityWakeLockRelease");
                    proximityWakeLock.Release();
                }
            });
        }
    }
}
