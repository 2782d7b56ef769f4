/*
 * Handles proximity sensor events for a softphone. A reading equal to the sensor's maximum range
 * counts as far: the screen is turned back on if a call is active, and the proximity wake lock is
 * released. Any other reading counts as near, which turns the screen off and acquires that wake
 * lock. Other sensor types are only logged.
 */
using System;

using Android.App;
using Android.OS;
using Android.Hardware;
using Android.Runtime;
using Android.Widget;
using PeldaTro.Handlers;

namespace PeldaTro
{
    public class SensorListener : Java.Lang.Object, ISensorEventListener
    {
        public SensorManager mSensorManager;
        public Sensor mProximity;
        private MySoftphoneHandler mySoftphoneHandler;

        public SensorListener(MySoftphoneHandler mySoftphoneHandler)
        {
            this.mySoftphoneHandler = mySoftphoneHandler;
            // Gets the SensorManager by the sensor service name through the application context,
            // and keeps the default proximity sensor for the range comparison below.
            mSensorManager = (SensorManager)Android.App.Application.Context.ApplicationContext.GetSystemService("sensor");
            mProximity = mSensorManager.GetDefaultSensor(SensorType.Proximity);
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
        {

            Console.WriteLine("OnAccuracyChanged");
        }

        public void OnSensorChanged(SensorEvent e)
        {
            Console.WriteLine("OnSensorChanged: " + e.Sensor.Type.ToString());
            if (e.Sensor.Type.ToString().Equals("Proximity"))
            {
                // Only an exact match with MaximumRange counts as far; every other value,
                // including a reading just below the maximum, takes the near branch.
                if (e.Values[0] == mProximity.MaximumRange)
                {
                    Console.WriteLine("proximity far!");
                    if(baresipdotnet.Baresip.Callactive())
                        mySoftphoneHandler.SetScreenOn(true);
                    MySoftphoneHandler.wakelocks.ProximityWakeLockRelease();
                }
                else
                {
                    Console.WriteLine("proximity near!");
                    mySoftphoneHandler.SetScreenOn(false);
                    MySoftphoneHandler.wakelocks.ProximityWakeLockAcquire();
                }
            }
            else
            {
                Console.WriteLine("other sensor not handled");
            }
        }
    }
}
