using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        /// <summary>
        /// The log file goes up with the report, into the Logs folder.
        /// </summary>
        public static void AddLogFilesToAnalysis(ReportAnalysis analysis)
        {
            analysis.Other["LogFiles"] = new List<FileAsset>
            {
                new FileAsset { LocalFilePath = Settings.Current.LogFileWriter.FilePath, CloudFolder = "Logs" }
            };
        }

        /// <summary>
        /// Every T reachable from the value through its properties, list items and dictionary
        /// values. A T found is not searched further; strings and value types are not searched.
        /// </summary>
        public static IEnumerable<T> FindAllInstancesOf<T>(object value)
        {
            var found = new List<T>();
            AddInstancesOf(value, found);
            return found;
        }

        private static void AddInstancesOf<T>(object value, List<T> found)
        {
            switch (value)
            {
                case T instance:
                    found.Add(instance);
                    return;
                case null:
                case string _:
                case ValueType _:
                    return;
                case IDictionary dictionary:
                    foreach (var item in dictionary.Values)
                        AddInstancesOf(item, found);
                    return;
                case IEnumerable items:
                    foreach (var item in items)
                        AddInstancesOf(item, found);
                    return;
            }

            foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0)
                    AddInstancesOf(property.GetValue(value), found);
            }
        }

        /// <summary>
        /// Keeps the exception's original stack trace when it is taken out of its wrapper and
        /// thrown or logged on its own.
        /// </summary>
        public static void PreserveStackTrace(Exception exception)
        {
            typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(exception, null);
        }

        /// <summary>
        /// The user databases on the server that the connection's login can open; the system
        /// databases are left out.
        /// </summary>
        public static IList<string> UserDatabasesAccessibleWith(string connectionString)
        {
            const string query = "SELECT name FROM sys.databases " +
                                 "WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') AND HAS_DBACCESS(name) = 1";
            var databases = new List<string>();
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        databases.Add(reader.GetString(0));
                }
            }
            return databases;
        }
    }
}
