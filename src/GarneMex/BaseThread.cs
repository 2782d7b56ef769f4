/*
 * Runs a subclass's RunThread body on a dedicated thread that the constructor creates and Start
 * launches.
 */
using System.Threading;

namespace GarneMex
{
    public abstract class BaseThread
    {
        private Thread _thread;
        /// <summary>
        /// Setting this does not interrupt the thread; RunThread must poll it and return.
        /// </summary>
        public bool Stopped = false;

        protected BaseThread ()
        {
            _thread = new Thread (new ThreadStart (RunThread));
        }

        public abstract void RunThread ();

        public Thread Thread {
            get { return _thread; }
        }

        public void Start ()
        {
            _thread.Start ();
        }

        public void Join ()
        {
            _thread.Join ();
        }

        public bool IsAlive {
            get { return _thread.IsAlive; }
        }
    }
}
