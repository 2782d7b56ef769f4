/*
 * Delegate that hands a DateTime value back to its caller.
 */
using System;

namespace GarneMex.Pages
{
    public delegate void DateTimeReturnDelegate(DateTime dateTime);
}
