/*
 * Event argument carrying one string that is set once by the constructor and can only be read
 * afterwards, through TypeOfUpdate.
 */
using System;

namespace GarneMex
{
    public class CallInvalidateEventArgs : EventArgs
    {
        private readonly string _typeOfUpdate;

        public CallInvalidateEventArgs(string typeOfUpdate)
        {
            _typeOfUpdate = typeOfUpdate;
        }

        public string TypeOfUpdate
        {
            get { return _typeOfUpdate; }
        }
    }
}
