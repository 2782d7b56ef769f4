/*
 * Delegate types for contact handling: cancelling requests, generic events, and returning or
 * looking up a PhoneContact.
 */
namespace GarneMex.Contacts
{
    public delegate void CancelPhoneContactRequest();

    public delegate void ContactHandlerEventHandler(object eventObject);

    public delegate PhoneContact LookupContact();

    public delegate void PhoneContactRequestCallback(PhoneContact phoneContact);
}
