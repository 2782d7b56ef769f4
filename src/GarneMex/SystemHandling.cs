/*
 * Shared system types: DbTables lists database table names, and three delegates cover
 * invalidation, main-handler and provisioning messages. The SSOHandler interface stores an ID
 * token, starts single sign-on for a Provisioning instance, server URL and user name, and
 * authenticates with a given token.
 */
using System;

namespace GarneMex
{
    public enum DbTables
    {
        calllog,
        phonebook,
        users,
        user_groups,
        user_group_mappings,
        contact_fields,
        queues,
        queue_members,
        persistent_data,
        me_devices,
        user_rights,
        application_data,
        outgoing_numbers,
        conversations,
        messages,
        devices,
        incoming_call_directory
    }

    /// <summary>
    /// Matches the signature of SimpleContactView.Update.
    /// </summary>
    public delegate void InvalidateDelegate(EventArgs args);

    public delegate void MainHandlerDelegate();

    public delegate void ProvisioningHandler(string message);

    public interface SSOHandler
    {
        string IDToken { get; set; }

        void DoMicrosoftSSO(Provisioning provisioning, string serverUrl, string userName);

        void AuthenticateWithIdToken(string idToken);
    }
}
