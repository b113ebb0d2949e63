using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Gives the test run a fresh SQLite database made from Database/schema.sql.
    /// </summary>
    [TestClass]
    public static class TestDatabase
    {
        public static string SchemaFile => Path.Combine(RepoRoot, "Database", "schema.sql");

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Directory.GetCurrentDirectory());
                while (!File.Exists(Path.Combine(dir.FullName, "Database", "schema.sql")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        [AssemblyInitialize]
        public static void Create(TestContext context)
        {
            var db = Path.Combine(Path.GetTempPath(), "poker-test-" + System.Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(db, new byte[0]);
            Sql.SqlConnectionString = "Data Source=" + db;
            Sql.ExectSQL(File.ReadAllText(SchemaFile));
        }

        /// <summary>
        /// Sets an app setting: under Mono the test host's appSettings are gone once System.Web's
        /// HttpRuntime has started, so a test sets the ones it needs.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            var appSettings = ConfigurationManager.AppSettings;
            var readOnly = typeof(NameObjectCollectionBase).GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            readOnly.SetValue(appSettings, false);
            appSettings[key] = value;
            readOnly.SetValue(appSettings, true);
        }

        /// <summary>Runs the action with these usernames as the admins setting, which is removed afterwards.</summary>
        public static void AsAdmins(string usernames, Action action)
        {
            Settings.Update(Settings.AdminsTag, usernames);
            try
            {
                action();
            }
            finally
            {
                Sql.ExectSQL("delete from settings where [key] = '_Admins'");
                Settings.CacheRemove();
            }
        }
    }
}
