/*
 * Lets responses of any kind expose their numeric response code.
 */
using System;

namespace GarneMex.Networking
{
    public interface IResponse
    {
        int ResponseCode { get; }
    }
}
