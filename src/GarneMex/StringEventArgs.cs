/*
 * Event argument carrying one string that is fixed by the constructor and afterwards exposed
 * read-only through TypeOfUpdate.
 */
using System;

namespace GarneMex
{
    public class StringEventArgs : EventArgs
    {
        private readonly string _typeOfUpdate;

        public StringEventArgs(string typeOfUpdate)
        {
            _typeOfUpdate = typeOfUpdate;
        }

        public string TypeOfUpdate
        {
            get { return _typeOfUpdate; }
        }
    }
}
