/*
 * Tracks which user rights are granted, both in memory and in a SQLite table. The dictionary holds
 * one flag per Right, and all flags are false after construction. GetRight and SetRight touch only
 * memory. The Deep variants also write the database, where a granted right is a user_rights row
 * named by the enum value and a revoked right is a missing row.
 */
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace GarneMex
{
    public class UserRights
    {
        /// <summary>
        /// Member names are written to user_rights through ToString, so renaming a member changes
        /// the name stored in the database.
        /// </summary>
        public enum Right { 
            terminalrouting,
            callback_case_user,
            callback_case_admin,
            queues_member,
            queues_update_members,
            chat,
            sms,
            whitelist,
            phonebook_view_pbx,
            phonebook_use_own,
            voicemail,
            contactcard_write_others
        }

        /// <summary>
        /// Each Right needs a key here from the constructor, because GetRight reads through the
        /// indexer and throws for a key that is absent.
        /// </summary>
        private Dictionary<Right, bool> rightStatus = new Dictionary<Right, bool>();

        public UserRights()
        {
            rightStatus.Add(Right.terminalrouting, false);
            rightStatus.Add(Right.callback_case_user, false);
            rightStatus.Add(Right.callback_case_admin, false);
            rightStatus.Add(Right.queues_member, false);
            rightStatus.Add(Right.queues_update_members, false);
            rightStatus.Add(Right.chat, false);
            rightStatus.Add(Right.sms, false);
            rightStatus.Add(Right.whitelist, false);
            rightStatus.Add(Right.phonebook_view_pbx, false);
            rightStatus.Add(Right.phonebook_use_own, false);
            rightStatus.Add(Right.voicemail, false);
            rightStatus.Add(Right.contactcard_write_others, false);
        }

        public void ResetRights()
        {
            // The keys are copied to a list first so the dictionary is not changed while it is
            // being enumerated.
            List<Right> rightIds = new List<Right>();
            foreach (KeyValuePair<Right, bool> item in rightStatus)
            {
                rightIds.Add(item.Key);
            }
            foreach (Right id in rightIds) 
            {
                rightStatus[id] = false;
            }
        }

        public void ResetRightsDeep() { 
            
        }

        public bool GetRight(Right right) {
            return rightStatus[right];
        }

        public void SetRight(Right right, bool value)
        {
            rightStatus[right] = value;
        }

        public void SetRightDeep(Right right, bool value)
        {
            SetRight(right, value);
            SetDatabase(right, value);
        }

        /// <summary>
        /// Writes every current flag to the database, inserting granted rights and deleting revoked
        /// ones, so the table mirrors memory for the rights held here.
        /// </summary>
        public void SetAllRightsDeep()
        {
            List<Right> rightIds = new List<Right>();
            foreach (KeyValuePair<Right, bool> item in rightStatus)
            {
                rightIds.Add(item.Key);
            }
            foreach (Right id in rightIds)
            {
                SetRightDeep(id,rightStatus[id]);
            }
        }

        private void SetDatabase(Right right, bool value)
        {
            try
            {
                SqliteConnection connection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
                connection.OpenAsync();
                try
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Connection = connection;
                        // A true value grants the right by inserting its name, and a false value
                        // revokes it by deleting that row. Deleting a name that has no row changes
                        // nothing.
                        command.CommandText = value ? "INSERT OR REPLACE INTO user_rights (name) VALUES(@name)" : "DELETE FROM user_rights WHERE name = @name";
                        command.Parameters.AddWithValue("@name", right.ToString());
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported, not rethrown. The in-memory flag that SetRightDeep has
                    // already set stays changed even when this write fails.
                    ProgramManager.ReportException("SetRight SetDatabase inner", ex, true);
                }
                finally
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("SetRight SetDatabase outer", ex, true);
            }
        }
    }
}
