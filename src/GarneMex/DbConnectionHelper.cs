/*
 * Owns one SQLite connection to a database file, creating the file when it is missing, and
 * serializes its use. Open or OpenAsync takes a monitor lock and bumps a counter, and Close
 * releases both, so each Open must be paired with a Close on the same thread. DbStructure
 * assembles, without executing, the SQL statements for the schema, then AlterDb appends migration
 * steps from the stored version up to DbVersion. ResetAllTables works on its own connection to
 * ProgramManager.dbPath and empties table rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Data.Sqlite;
using System.IO;

namespace GarneMex
{
    public class DbConnectionHelper
    {
        /// <summary>
        /// Counts Open calls not yet matched by Close; it is changed before the lock is taken, so
        /// myMonitor does not guard it.
        /// </summary>
        private int connectionCount = 0;

        public int ConnectionCount
        {
            get { return connectionCount; }
        }

        public SqliteConnection DbConnection;
        /// <summary>
        /// Target schema version; AlterDb keeps appending migration steps until the version it is
        /// passed reaches this value.
        /// </summary>
        public int DbVersion = 5;
        /// <summary>
        /// Held from Open until Close, so only one thread uses DbConnection between those calls.
        /// </summary>
        private object myMonitor = new Object();

        public DbConnectionHelper(string dbpath)
        {
            // CreateFile makes an empty database file; the connection is only configured here and
            // opened later.
            bool exists = File.Exists(dbpath);
            if (!exists)
            {
                SqliteConnection.CreateFile(dbpath);
            }
            DbConnection = new SqliteConnection("Data Source=" + dbpath);
        }

        public void Open()
        {
            connectionCount += 1;
            // Monitor is re-entrant, so a thread that opens twice must close twice before other
            // threads can proceed.
            Monitor.Enter(myMonitor);
            DbConnection.Open();
            Console.WriteLine("Database connection opened");
        }

        public void OpenAsync()
        {
            connectionCount += 1;
            Monitor.Enter(myMonitor);
            // The task returned by OpenAsync is discarded, so this returns without waiting for the
            // open to complete.
            DbConnection.OpenAsync();
            Console.WriteLine("Database connection opened async");
        }

        public void Close()
        {
            // The counter never drops below zero, even for extra Close calls.
            if (connectionCount > 0) {
                connectionCount -= 1;
            }
            DbConnection.Close();
            Console.WriteLine("Database connection closed");
            // Monitor.Exit throws SynchronizationLockException when the calling thread does not
            // hold the lock, so Close must run on the thread that opened.
            Monitor.Exit(myMonitor);
        }

        /// <summary>
        /// Nothing is executed here; the returned statements are for the caller to run in order.
        /// CREATE TABLE IF NOT EXISTS makes the base set repeatable, but SQLite rejects ADD COLUMN
        /// for a column that already exists, so currentDbVersion must match the stored schema.
        /// </summary>
        public List<string> DbStructure(int currentDbVersion)
        {
            List<string> tableSchema = new List<string>();

            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.calllog.ToString()+" (callid VARCHAR(200) PRIMARY KEY, state VARCHAR(32), answered_by_name VARCHAR(100), answered_by_number VARCHAR(100), init_epoch INTEGER(20), duration VARCHAR(20), other_party_name VARCHAR(100), other_party_number VARCHAR(20));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.phonebook.ToString()+" (contact_id VARCHAR(100) PRIMARY KEY, id INTEGER(10), extension VARCHAR(32), number VARCHAR(20), name VARCHAR(100));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.users.ToString()+" (contact_id VARCHAR(100) PRIMARY KEY, extension VARCHAR(32), favorite INT(1) default '0', name VARCHAR(100), notice VARCHAR(100), status VARCHAR(20), statusraw CHAR(1), statustext VARCHAR(40), forwardnumber VARCHAR(20), lastforward VARCHAR(20), returntime VARCHAR(20), parkedcalls INT(10), voicemail INT(1) default '0', followpbx INT(1) default '0');");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.user_groups.ToString()+" (id VARCHAR(100), name VARCHAR(100), priority INT(10), visible INT(1) default '0', open INT(1) default '0', PRIMARY KEY(id));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.user_group_mappings.ToString()+" (group_id VARCHAR, extension VARCHAR(32), PRIMARY KEY (group_id, extension));");
            // This entry and the next each hold two statements in one string, so whatever runs
            // them must accept several statements per command.
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.contact_fields.ToString()+" (contact_id VARCHAR(50), type VARCHAR(100), label VARCHAR(200), data VARCHAR(200), PRIMARY KEY (contact_id, type, label, data));"+"CREATE TABLE IF NOT EXISTS "+DbTables.queues.ToString()+" (id VARCHAR(128) PRIMARY KEY, extension VARCHAR(32), name VARCHAR(128));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.queue_members.ToString()+" (queue_id VARCHAR(128), member_id VARCHAR(128), paused INT(1) default '0', PRIMARY KEY (queue_id, member_id));"+"CREATE TABLE IF NOT EXISTS "+DbTables.persistent_data.ToString()+" (the_key VARCHAR(100), the_value VARCHAR(100), PRIMARY KEY (the_key));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.me_devices.ToString()+" (id VARCHAR(100), number VARCHAR(50), description VARCHAR(200), mex_active INT(1) default '0', PRIMARY KEY (id));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.user_rights.ToString()+" (name VARCHAR(100), PRIMARY KEY (name));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.application_data.ToString()+" (the_key VARCHAR(100), the_value VARCHAR(100), PRIMARY KEY (the_key));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.outgoing_numbers.ToString()+" (id VARCHAR(32), number VARCHAR(100), PRIMARY KEY (id));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.conversations.ToString()+" (id INTEGER(20), otherpart VARCHAR(100), is_sms INT(1), name VARCHAR(100), created INTEGER(20), last_entry_epoch INTEGER(20), PRIMARY KEY (id));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.messages.ToString()+" (id INTEGER(20), incoming INT(1), is_sms INT(1), created INTEGER(20), sent INTEGER(20), delivered INTEGER(20), message TEXT, error VARCHAR(100), otherpart VARCHAR(100), session_id VARCHAR(32), conversation_loaded INT(1), PRIMARY KEY (id));");
            tableSchema.Add("CREATE TABLE IF NOT EXISTS "+DbTables.devices.ToString()+" (id VARCHAR(100), type VARCHAR(100), description VARCHAR(100), number VARCHAR(100), name VARCHAR(100), connection_status VARCHAR(100), is_webrtc VARCHAR(100), useragent VARCHAR(100), type_in_profiles VARCHAR(100), PRIMARY KEY (id, type));");

            // Records the running app version in application_data every time the list is built.
            tableSchema.Add("INSERT OR REPLACE INTO "+ DbTables.application_data.ToString()+" (the_key, the_value) VALUES ('last_app_version', '"+ProgramManager.MainHandler.GetAppVersion()+"')");

            // Migrations go after the base tables so ALTER TABLE finds the tables it changes.
            AlterDb (currentDbVersion, tableSchema);

            return tableSchema;
        }

        /// <summary>
        /// Each call appends the steps that move the schema from fromDbVersion to fromDbVersion +
        /// 1, then recurses with the next version. Example from 3: the 3 branch adds the phonebook
        /// owner column and incoming_call_directory, the 4 branch adds givenname and surname, and
        /// the call with 5 only logs. A negative version matches no branch and adds nothing.
        /// </summary>
        public void AlterDb(int fromDbVersion, List<string> structure)
        {
            // Exceptions are reported rather than rethrown, leaving any steps already appended in
            // the list.
            try
            {
                Console.WriteLine("AlterDb from " + fromDbVersion + " to " + DbVersion);
                if (fromDbVersion >= DbVersion)
                {
                    Console.WriteLine("toDbVersion has reached Dbversion");
                }
                else if (fromDbVersion == 0)
                {
                    // This step adds no db_version row; the 1 to 2 step that follows writes one.
                    var toDbVersion = fromDbVersion + 1;

                    structure.Add("ALTER TABLE users ADD COLUMN deviceprofile VARCHAR(100) default '1'");
                    // LIKE '%user%' matches substrings, so every persistent_data key containing
                    // "user" anywhere is removed.
                    structure.Add("DELETE FROM persistent_data WHERE the_key LIKE '%user%'");

                    AlterDb(toDbVersion, structure);
                }
                else if (fromDbVersion == 1)
                {
                    var toDbVersion = fromDbVersion + 1;

                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN photo_filename VARCHAR(200) default ''");
                    structure.Add("ALTER TABLE " + DbTables.phonebook.ToString() + " ADD COLUMN photo_filename VARCHAR(200) default ''");
                    // db_version is stored as text in application_data, replacing the previous row
                    // with the same key.
                    structure.Add("INSERT OR REPLACE INTO application_data (the_key, the_value) VALUES ('db_version', '" + toDbVersion + "')");

                    AlterDb(toDbVersion, structure);
                }
                else if (fromDbVersion == 2)
                {
                    var toDbVersion = fromDbVersion + 1;

                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN settings_profile VARCHAR(100) default '0'");
                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN profile_name VARCHAR(200) default ''");
                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN return_time_epoch VARCHAR(100) default NULL");
                    structure.Add("INSERT OR REPLACE INTO application_data (the_key, the_value) VALUES ('db_version', '" + toDbVersion + "')");

                    AlterDb(toDbVersion, structure);
                }
                else if (fromDbVersion == 3)
                {
                    var toDbVersion = fromDbVersion + 1;

                    structure.Add("ALTER TABLE " + DbTables.phonebook.ToString() + " ADD COLUMN owner INT UNSIGNED default NULL");
                    // otherpart_number is the primary key, so the table keeps one row per number.
                    structure.Add("CREATE TABLE IF NOT EXISTS " + DbTables.incoming_call_directory.ToString()+" (callid VARCHAR(100), otherpart_number VARCHAR(100), data VARCHAR(100), time_to_live INTEGER, created TEXT DEFAULT CURRENT_TIMESTAMP, valid INT(1) DEFAULT 1, PRIMARY KEY (otherpart_number));");
                    structure.Add("INSERT OR REPLACE INTO application_data (the_key, the_value) VALUES ('db_version', '" + toDbVersion + "')");

                    AlterDb(toDbVersion, structure);
                }
                else if (fromDbVersion == 4)
                {
                    var toDbVersion = fromDbVersion + 1;

                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN givenname VARCHAR(100) default ''");
                    structure.Add("ALTER TABLE " + DbTables.users.ToString() + " ADD COLUMN surname VARCHAR(100) default ''");
                    structure.Add("INSERT OR REPLACE INTO application_data (the_key, the_value) VALUES ('db_version', '" + toDbVersion + "')");

                    AlterDb(toDbVersion, structure);
                }
            }
            catch (System.Exception e)
            {
                ProgramManager.ReportException("AlterDb", e);
            }
        }

        /// <summary>
        /// Static and independent of any instance: it opens its own connection, bypassing
        /// myMonitor, and deletes the rows of sixteen tables without dropping them. Emptying
        /// application_data also removes the stored db_version and last_app_version rows.
        /// </summary>
        public static void ResetAllTables ()
        {
            try 
            {
                List<string> tables = new List<string>();

                tables.Add(DbTables.calllog.ToString());
                tables.Add(DbTables.phonebook.ToString());
                tables.Add(DbTables.users.ToString());
                tables.Add(DbTables.user_groups.ToString());
                tables.Add(DbTables.user_group_mappings.ToString());
                tables.Add(DbTables.contact_fields.ToString());
                tables.Add(DbTables.queues.ToString());
                tables.Add(DbTables.queue_members.ToString());
                tables.Add(DbTables.persistent_data.ToString());
                tables.Add(DbTables.me_devices.ToString());
                tables.Add(DbTables.user_rights.ToString());
                tables.Add(DbTables.application_data.ToString());
                tables.Add(DbTables.outgoing_numbers.ToString());
                tables.Add(DbTables.conversations.ToString());
                tables.Add(DbTables.messages.ToString());
                tables.Add(DbTables.incoming_call_directory.ToString());

                SqliteConnection sqlConnection = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
                sqlConnection.OpenAsync();
                // A failing DELETE jumps to the catch, so tables later in the list are left
                // untouched.
                foreach (string table in tables) {
                    using (var sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = "DELETE FROM " + table;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception e)
            {
                ProgramManager.ReportException ("ResetAllTables", e);
            }
        }
    }
}
