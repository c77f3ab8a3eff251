/*
 * Resets a local development setup by deleting every file in a fixed migrations folder, then
 * dropping the named database if it exists. CheckDatabase asks master, over Windows
 * authentication, whether the name exists, and the drop runs on a separate SQL-login connection.
 * Files are deleted before that check, so they go even when no database is found.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Helper
{
    class Program
    {
        // DB_SERVER points both connection strings at a server.
        static readonly string Server = Environment.GetEnvironmentVariable("DB_SERVER") ?? "dbserver.example\\MSSQLSERVER2017";

        static void Main(string[] args)
        {
            CleanMigration();
        }

        private static void CleanMigration()
        {
            var DBName = "BusinessERP";
            var migrationFilesPath = @"E:\gitClone\BusinessERP\BusinessERP\Migrations";

            var connectionString = "Server=" + Server + ";Database=" + DBName + ";User ID=sa;Password=<DB_PASSWORD>;MultipleActiveResultSets=true";

            // Only top-level files are removed and subfolders stay; a missing folder throws before
            // any database work.
            Directory.GetFiles(migrationFilesPath).ToList().ForEach(File.Delete);
            Console.WriteLine("Delete File: Success");

            if (CheckDatabase(DBName))
            {
                // Doubling "]" keeps the name valid inside brackets, so "a]b" becomes "[a]]b]".
                var quotedName = DBName.Replace("]", "]]");
                // Moving to master first lets the drop proceed; single_user with rollback
                // immediate disconnects other sessions and rolls back their open transactions.
                var script = "use master\nalter database[" + quotedName + "] set single_user with rollback immediate" +
                             "\ndrop database[" + quotedName + "]";

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var command = new SqlCommand(script, conn))
                    {
                        conn.OpenAsync();
                        command.ExecuteNonQuery();
                        conn.Close();
                        Console.WriteLine("Delete DB: Success");
                    }
                }
            }
            else
            {
                Console.WriteLine("DeleteDB: No DB Found with name as " + DBName);
            }
            Console.WriteLine("Task completed: Success");
            // Waits for Enter so the console stays open.
            Console.ReadLine();
        }

        static bool CheckDatabase(string databaseName)
        {
            string connectionString = "Server=" + Server + ";Integrated Security=SSPI;database=master";

            string query = "if Exists(select 1 from master.dbo.sysdatabases where name=@db) " +
                           "\r\n                       select 1 else select 0";

            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(query, conn))
            {
                conn.Open();
                command.Parameters.Add("@db", System.Data.SqlDbType.NVarChar).Value = databaseName;
                // The query yields 1 or 0, so only an existing name returns true.
                int result = Convert.ToInt32(command.ExecuteScalar());
                return (result > 0);
            }
        }
    }
}
