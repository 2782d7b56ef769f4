/*
 * Checks the program's core rules with xUnit: phone number parsing, a callback filter carried
 * inside a bundled JSON request, the SIP account line, editing a baresip config key, the XML
 * settings round trip, user rights stored in SQLite, and the database migration. File-based tests
 * take a new path from TempFile each time. Database tests go through Exec and Query, which open
 * the helper's connection around a single statement and close it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using GarneMex;
using GarneMex.Callback;
using Mono.Data.Sqlite;
using Xunit;

namespace PeldaTro.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so every call gives a new path
        /// in the temp folder and the name is only a suffix. Nothing deletes these files.
        /// </summary>
        static string TempFile(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);

        [Fact]
        public void NumberParserSplitsCountryPrefixFromNumber()
        {
            ParsedNumber international = NumberParser.Parse("+46 70-123 45 67");
            Assert.True(international.HadInternationalPrefix);
            Assert.Equal("46", international.Prefix);
            Assert.Equal("701234567", international.Number);

            // With a leading 00, the digits 1242 must stay together as the prefix, while 1212 in
            // the next line falls back to the plain "1".
            Assert.Equal("1242", NumberParser.Parse("0012425550100").Prefix); // NANP area code with its own prefix
            Assert.Equal("1", NumberParser.Parse("0012125550100").Prefix);
            // A domestic number with country "NO" gets prefix 47, and its trunk 0 and hyphen are
            // dropped.
            ParsedNumber domestic = NumberParser.Parse("070-1234567", "NO");
            Assert.False(domestic.HadInternationalPrefix);
            Assert.Equal("47", domestic.Prefix);
            Assert.Equal("701234567", domestic.Number);
            // With no country given, the domestic form must compare equal to the +46 parse above.
            Assert.Equal(international, NumberParser.Parse("0701234567"));
            // For an unknown country, the separators and trunk 0 are still removed from the
            // number.
            Assert.Equal("701234567", NumberParser.Parse("070-1234567", "GP").Number);   // a country missing from the table
        }

        [Fact]
        public void CallbackFilterTravelsInsideTheBundledRequestString()
        {
            // The quotes in Reference test escaping through two layers: the filter's own JSON and
            // the outer bundle string.
            var filter = new CallbackCaseFilter { CaseStatus = new[] { "open" }, Owners = "201", Reference = "say \"hi\"" };
            // Limit starts at StandardLimit, so the value sent should be StandardLimit + 30.
            filter.Limit += 30;
            // CallbackHandler.DownloadCases pastes the filter and order into JSON string literals
            string bundle = "[{\"method_name\":\"get_callback_cases\", \"parameters\":[\"" + filter.FilterAsString() + "\",\"" + filter.OrderAsString() + "\"]}]";

            // The bundle parses only if FilterAsString and OrderAsString are escaped as JSON
            // string literals. Parsing parameter 0 again then gives back the filter object.
            JsonValue parameters = JsonValue.Parse(bundle)[0]["parameters"];
            JsonValue sent = JsonValue.Parse((string)parameters[0]);
            Assert.Equal("open", (string)sent["status"][0]);
            Assert.Equal("201", (string)sent["owners"]);
            Assert.Equal("say \"hi\"", (string)sent["reference"]);
            // standard_date was never set, yet "all" is expected.
            Assert.Equal("all", (string)sent["standard_date"]);
            Assert.Equal(CallbackCaseFilter.StandardLimit + 30, (int)sent["limit"]);
            Assert.Equal(JsonType.Object, JsonValue.Parse((string)parameters[1]).JsonType);
        }

        [Fact]
        public void SipAccountLineAndReloadCheck()
        {
            // mediaenc is not assigned here, but the expected line still ends in
            // mediaenc=srtp-mand.
            var account = new baresipdotnet.SipAccount { sip_user = "201mobile", sip_authuser = "201mobile", sip_password = "pw", sip_domain = "127.0.0.1", sip_domain_port = "5061", sip_domain_transport = "tls" };
            Assert.Equal("<sip:201mobile@127.0.0.1:5061;transport=tls>;auth_user=201mobile;auth_pass=pw;mediaenc=srtp-mand", account.GetAccountString());

            // ToString is taken before the edits so it can be compared afterwards. NotEqual
            // requires ToString to reflect the transport and mediaenc fields.
            string before = account.ToString();
            account.mediaenc = null;
            account.sip_domain_transport = "tcp";
            Assert.Equal("<sip:201mobile@127.0.0.1:5061;transport=tcp>;auth_user=201mobile;auth_pass=pw", account.GetAccountString());
            Assert.NotEqual(before, account.ToString());
        }

        [Fact]
        public void BaresipConfigReplacesOrAddsAKey()
        {
            string path = TempFile("config");
            // sip_listen_extra starts with the same text as sip_listen, so the test also checks
            // that only the exact key is replaced.
            File.WriteAllLines(path, new[] { "# comment", "sip_listen\t\t0.0.0.0:5060", "sip_listen_extra yes" });

            baresipdotnet.BaresipConfig.ChangeParameter(path, "sip_listen", "0.0.0.0:5070");
            baresipdotnet.BaresipConfig.ChangeParameter(path, "audio_player", "aaudio,");

            // The edited line keeps its two-tab form, and the missing key is appended at the end
            // with two tabs.
            Assert.Equal(new[] { "# comment", "sip_listen\t\t0.0.0.0:5070", "sip_listen_extra yes", "audio_player\t\taaudio," }, File.ReadAllLines(path));
        }

        [Fact]
        public void SettingsXmlRoundTripAndBrokenFile()
        {
            string path = TempFile("settings.xml");
            var settings = new XMLElement("settings");
            var dial = new XMLElement("dial");
            dial.AddAttribute("direction", 2);
            dial.AddAttribute("softphone", true);
            settings.AddElement(dial);
            settings.Save(path);

            XMLElement loaded = XMLElement.Load(path);
            Assert.Equal(2, loaded.Element("dial").Attribute("direction").ValueAsInt());
            Assert.True(loaded.Element("dial").Attribute("softphone").ValueAsBool());

            // The truncated XML must not throw. Load returns an element named "fail" instead.
            File.WriteAllText(path, "<settings><dial");
            Assert.Equal("fail", XMLElement.Load(path).Name());
        }

        [Fact]
        public void RightsAreKeptInTheDatabase()
        {
            // The static dbPath is set first, because the rows assertion expects UserRights to
            // write into this file.
            ProgramManager.dbPath = TempFile("items.db3");
            var db = new DbConnectionHelper(ProgramManager.dbPath);
            Assert.True(File.Exists(ProgramManager.dbPath));
            Exec(db, "CREATE TABLE user_rights (name VARCHAR(100), PRIMARY KEY (name));");

            var rights = new UserRights();
            rights.SetRightDeep(UserRights.Right.chat, true);
            rights.SetRightDeep(UserRights.Right.sms, true);
            // Setting sms back to false removes its row, so only "chat" remains in user_rights.
            rights.SetRightDeep(UserRights.Right.sms, false);
            Assert.True(rights.GetRight(UserRights.Right.chat));
            Assert.False(rights.GetRight(UserRights.Right.sms));
            Assert.Equal(new List<string> { "chat" }, Query(db, "SELECT name FROM user_rights"));

            rights.ResetRights();
            Assert.False(rights.GetRight(UserRights.Right.chat));
        }

        [Fact]
        public void DatabaseMigrationFromVersionFour()
        {
            var db = new DbConnectionHelper(TempFile("items.db3"));
            // Only a minimal version-4 schema is created here.
            Exec(db, "CREATE TABLE users (contact_id VARCHAR(100) PRIMARY KEY); CREATE TABLE application_data (the_key VARCHAR(100), the_value VARCHAR(100), PRIMARY KEY (the_key));");

            var statements = new List<string>();
            // AlterDb only fills the list with statements. The caller runs them in order.
            db.AlterDb(4, statements);
            statements.ForEach(s => Exec(db, s));
            // This insert succeeds only if the migration added the givenname and surname columns.
            Exec(db, "INSERT INTO users (contact_id, givenname, surname) VALUES ('1', 'Ada', 'Lovelace')");
            Assert.Equal(new List<string> { "5" }, Query(db, "SELECT the_value FROM application_data WHERE the_key='db_version'"));

            var none = new List<string>();
            // At the current version no statements are produced.
            db.AlterDb(db.DbVersion, none);
            Assert.Empty(none);
        }

        /// <summary>
        /// Close runs in finally, so the connection is closed even when the SQL throws.
        /// </summary>
        static void Exec(DbConnectionHelper db, string sql)
        {
            db.Open();
            try
            {
                using (SqliteCommand cmd = db.DbConnection.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
            }
            finally { db.Close(); }
        }

        internal static List<string> Query(DbConnectionHelper db, string sql)
        {
            var rows = new List<string>();
            db.Open();
            try
            {
                using (SqliteCommand cmd = db.DbConnection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Only the first column of each row is kept, as a string.
                    using (var reader = cmd.ExecuteReader()) { while (reader.Read()) rows.Add(reader[0].ToString()); }
                }
            }
            finally { db.Close(); }
            return rows;
        }
    }
}
