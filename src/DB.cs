/*
 * Static wrapper over MySqlConnector. Init stores the single connection string that every later
 * call uses. Each query opens its own connection and releases it before returning. Failures go to
 * the onLog event, which is raised only when a handler is attached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;

public static class DB
{
    public delegate void MethodLog(string message);
    public static event MethodLog onLog;

    static string connectionString = "";

    /// <summary>
    /// This must run before any query, since every call builds its connection from the stored
    /// string.
    /// </summary>
    public static void Init(string host, int port, string user, string password, string database)
    {
        connectionString = string.Format("Server={0};Port={1};User ID={2};Password={3};Database={4}",
            host, port, user, password, database);
    }

    static void Log(string message)
    {
        if (onLog != null)
        {
            onLog(message);
        }
    }

    /// <summary>
    /// Returns the ExecuteNonQuery row count. It returns -1 when either opening the connection or
    /// executing fails, and logs the failing query text in the second case.
    /// </summary>
    public static int Query(string query)
    {
        int res = 0;
        using (var connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
            }
            catch (Exception e)
            {
                Log("Database connection failed: " + e.Message);
                return -1;
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = query;

                try
                {
                    res = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Log("Database query: " + query);
                    Log("Error: " + ex.Message);
                    res = -1;
                }
            }
        }
        return res;
    }

    /// <summary>
    /// A failure constructing the connection is logged and swallowed. Open and execute errors are
    /// not caught here: the finally block closes and disposes the connection, then the exception
    /// reaches the awaiting caller. The reader's rows are discarded.
    /// </summary>
    public static async Task QueryAsync(string query)
    {
        MySqlConnection connection;

        try
        {
            connection = new MySqlConnection(connectionString);
        }
        catch(Exception e)
        {
            Log("Error: " + e.Message);
            return;
        }

        try
        {
            await connection.OpenAsync();

            using (var command = new MySqlCommand(query, connection))
            await command.ExecuteReaderAsync();
        }
        finally
        {
            await connection.CloseAsync();
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Each row becomes a map from column name to the value's string form, with DBNull turning into
    /// an empty string. A failed connection returns an empty list, indistinguishable from zero
    /// rows. Execute or read errors are not caught, and duplicate column names make Dictionary.Add
    /// throw.
    /// </summary>
    public static List<Dictionary<string, string>> DictionaryQuery(string query)
    {
        List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
        using (var connection = new MySqlConnection(connectionString))
        {
            try
            {
                connection.Open();
            }
            catch (Exception e)
            {
                Log("Database connection failed: " + e.Message);
                return list;
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, string> line = new Dictionary<string, string>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            line.Add(reader.GetName(i), reader[i].ToString());
                        }
                        list.Add(line);
                    }
                }
            }
            if (connection.State == System.Data.ConnectionState.Open)
            {
                connection.Close();
            }
        }
        return list;
    }
}
