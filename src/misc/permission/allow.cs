/*
 * Permission result callback; allowed is true when omitted.
 */
namespace PeldaTro.misc.permission
{
    public delegate void Callback(bool allowed = true);
}
