/*
 * Returns a display name for a phone number: the given name if there is one, else the display name
 * of a cached contact for that number. Otherwise it returns the raw number and starts a contact
 * lookup. The cache holds a single number and its contact. A new number cancels the pending
 * lookup, and a successful lookup fills the cache and calls the caller's delegate.
 */
using System;

namespace GarneMex.Contacts
{
    class NamedPhoneNumber
    {
        public delegate void InvalidateDelegate(PhoneContact phoneContact);

        Tuple<string, PhoneContact> PhoneContactCache = null;
        CancelPhoneContactRequest PhoneContactCacheCancel = null;

        public NamedPhoneNumber() { }

        public void ClearCache()
        {
            PhoneContactCacheCancel?.Invoke();
            PhoneContactCacheCancel = null;
        }

        public string GenerateName(String phoneNumber, String name, InvalidateDelegate invalidateDelegate)
        {
            try
            {
                if (!String.IsNullOrEmpty(name))
                    return name;

                // The cache changes only when a lookup finds a contact. After a miss, each call
                // for that number starts another lookup.
                if (PhoneContactCache == null || PhoneContactCache.Item1 != phoneNumber)
                {
                    ClearCache();
                    PhoneContactCacheCancel = ProgramManager.ContactHandler.GetPhoneContactByNumberRequest(phoneNumber, (phoneContact) =>
                    {
                        if (phoneContact != null)
                        {
                            PhoneContactCache = Tuple.Create(phoneNumber, phoneContact);
                            invalidateDelegate(phoneContact);
                        }
                    });

                    return phoneNumber;
                }

                return PhoneContactCache.Item2.DisplayName;
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("GenerateName", exception, true);
            }

            return phoneNumber;
        }
    }
}
