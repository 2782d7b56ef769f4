using Android.App;
using Android.Content;
using Android.OS;

namespace PeldaTro
{
    // Started and bound by Main (MainServiceConnection) while the app is running, so that Android keeps the
    // process, with its event connection and softphone, alive in the background.
    [Service]
    public class LocalService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            return new LocalBinder(this);
        }

        /// <summary>
        /// Lets clients in the same process get the service object directly from the binder
        /// returned by OnBind.
        /// </summary>
        public class LocalBinder : Binder
        {
            public LocalBinder(LocalService service)
            {
                Service = service;
            }

            public LocalService Service { get; }
        }
    }
}
