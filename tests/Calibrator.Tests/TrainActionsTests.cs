/*
 * Integration tests that need a MySQL database named train on localhost port 3396. The first test
 * writes trains and carriages at begin timestamps far ahead of real data, after deleting any rows
 * an earlier run left at those timestamps. LoadTrainsList is expected to leave out an erased train
 * and a train with one carriage, put the newest first, give the carriage count as text and format
 * the begin time. The second test points DB at a port with no listener. The list call must then
 * return an empty list and log a failure, while QueryAsync must throw to its caller. Both tests
 * call DB.Init, a static setting, so the second restores the working server in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calibrator;
using MySqlConnector;
using Xunit;

namespace Calibrator.Tests
{
    // Needs the server that db/start.sh starts.
    public class TrainActionsTests
    {
        /// <summary>
        /// These are the same server settings the tests pass to DB.Init.
        /// </summary>
        const string Connection = "Server=localhost;Port=3396;User ID=root;Password=;Database=train";

        /// <summary>
        /// Each statement opens and disposes its own connection; values go in as parameters rather
        /// than being joined into the SQL text.
        /// </summary>
        static void Execute(string sql, params (string name, object value)[] parameters)
        {
            using var connection = new MySqlConnection(Connection);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Carriages get positions 1 to carriages, with weight 1000 times the position; an erased
        /// value of 0 is what the trains kept in the list have.
        /// </summary>
        static void AddTrain(ulong begin, string index, int carriages, ulong erased = 0)
        {
            Execute("INSERT INTO trains (tr_beginTimestamp, tr_trainindex, tr_trainnumber, tr_erasedTimestamp) VALUES (@b, @i, @n, @e)",
                ("@b", begin), ("@i", index), ("@n", "N" + index), ("@e", erased));
            for (int position = 1; position <= carriages; position++)
                Execute("INSERT INTO carriages (ca_trainBeginTimestamp, ca_position, ca_number, ca_weight) VALUES (@b, @p, @n, @w)",
                    ("@b", begin), ("@p", position), ("@n", "C" + position), ("@w", 1000 * position));
        }

        [Fact]
        public void ListsTrainsWithCarriagesNewestFirst()
        {
            // Timestamps far ahead of any real train, so these rows come first in the list.
            ulong newest = Common.MakeTimestamp(new DateTime(2100, 1, 2, 3, 4, 5));
            var begins = new[] { newest, newest - 1000, newest - 2000, newest - 3000 };
            DB.Init("localhost", 3396, "root", "", "train");
            foreach (ulong begin in begins)
            {
                // Deleting first keeps reruns from colliding on the same timestamps and keeps the
                // carriage counts exact.
                Execute("DELETE FROM carriages WHERE ca_trainBeginTimestamp = @b", ("@b", begin));
                Execute("DELETE FROM trains WHERE tr_beginTimestamp = @b", ("@b", begin));
            }
            AddTrain(begins[0], "A", 3);
            AddTrain(begins[1], "erased", 3, erased: begins[1]);
            AddTrain(begins[2], "single", 1);
            AddTrain(begins[3], "B", 2);

            // Other trains may be in the database, so only the rows made here are compared.
            List<TrainItem> trains = TrainActions.LoadTrainsList().Where(t => begins.Contains(t.BeginTimestamp)).ToList();

            // The erased train and the one-carriage train must both be missing, leaving A before
            // the older B.
            Assert.Equal(new[] { "A", "B" }, trains.Select(t => t.TrainIndex));
            Assert.Equal(new[] { "3", "2" }, trains.Select(t => t.CarriagesCount));
            // The expected text puts the time first, then day, month and year.
            Assert.Equal("03:04:05 02.01.2100", trains[0].BeginTimestampString);
        }

        [Fact]
        public async System.Threading.Tasks.Task UnreachableServerGivesEmptyListAndLogs()
        {
            // Binding to port 0 takes a free port; stopping the listener right away leaves nothing
            // listening there when DB connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var messages = new List<string>();
            DB.MethodLog handler = messages.Add;
            DB.onLog += handler;
            try
            {
                DB.Init("localhost", closedPort, "root", "", "train");
                Assert.Empty(TrainActions.LoadTrainsList());
                Assert.Contains(messages, m => m.StartsWith("Database connection failed"));
                // The caller of the asynchronous statement sees it fail.
                await Assert.ThrowsAnyAsync<MySqlException>(() => DB.QueryAsync("SELECT 1"));
            }
            finally
            {
                DB.onLog -= handler;
                // The working server is set again so later tests using DB reach it.
                DB.Init("localhost", 3396, "root", "", "train");
            }
        }
    }
}
