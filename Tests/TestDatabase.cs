using System.IO;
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
    }
}
