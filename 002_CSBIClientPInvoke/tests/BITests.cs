/*
 * Tests the P/Invoke wrapper BI against the files the native logger writes. It covers where each
 * Init variant puts its store, how FlushAll delivers every field type into BiServer.jsonl, and how
 * the send queue, flush queue and stored row count move through Send, Flush and FlushAll. It also
 * checks the version, the machine-based serial, and the environment and error records. Flush moves
 * queued records into the store file and FlushAll also delivers them; both files are read as one
 * JSON object per line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CSBIClientPInvoke.Tests
{
    // The native logger holds one state per process: all tests are in this one class, which xunit
    // runs one test at a time, and each test works in its own folder.
    public class BITests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder for each test instance; Dispose deinitializes the logger first,
        /// then deletes the folder with everything the logger wrote.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("bi-test-").FullName;

        public void Dispose()
        {
            BI.BiLogger_Deinit();
            Directory.Delete(dir, true);
        }

        private static void Send(string category)
        {
            IntPtr log = BI.BiLogger_Log(category);
            BI.BiLogger_AddDataInt(log, "n", 1);
            BI.BiLogger_SendAndFree(log);
        }

        private JsonElement[] Read(string file) =>
            File.ReadAllLines(Path.Combine(dir, file)).Select(l => JsonDocument.Parse(l).RootElement).ToArray();

        [Fact]
        public void InitVariantsPutTheStoreAtPathAndDbName()
        {
            // BiLogger_Init takes no folder, so the current directory points at the test folder
            // for the call and is restored even if the call throws.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try { Assert.True(BI.BiLogger_Init(1, "app1")); }
            finally { Directory.SetCurrentDirectory(cwd); }
            Send("a");
            BI.BiLogger_Flush();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // A later Init without Deinit sends later records to the new store, so each store ends
            // with one record, carrying its own app id.
            Assert.True(BI.BiLogger_Init2(1, "app2", Path.Combine(dir, "sub")));
            Send("b");
            BI.BiLogger_Flush();
            Assert.True(BI.BiLogger_Init3(1, "app3", dir, "own.db"));
            Send("c");
            BI.BiLogger_Flush();

            // The store is named BiLogger.db when Init or Init2 gives no name.
            Assert.Equal("app1", Read("BiLogger.db").Single().GetProperty("appId").GetString());
            Assert.Equal("app2", Read("sub/BiLogger.db").Single().GetProperty("appId").GetString());
            Assert.Equal("app3", Read("own.db").Single().GetProperty("appId").GetString());
        }

        [Fact]
        public void FlushAllDeliversTheRecordWithEveryFieldType()
        {
            // A quote, newline, backslash, non-ASCII letter, tab and control character must all
            // survive the JSON round trip.
            const string text = "sword \"+1\"\n\\ \u00fc\t\u0001";
            Assert.True(BI.BiLogger_Init3(7, "game", dir, "bi.db"));
            IntPtr log = BI.BiLogger_Log("purchase");
            BI.BiLogger_AddDataInt(log, "coins", -5);
            BI.BiLogger_AddDataLong(log, "user", 1L << 40);
            BI.BiLogger_AddDataBool(log, "first", true);
            BI.BiLogger_AddDataDouble(log, "price", 0.1);
            BI.BiLogger_AddDataString(log, "item", text);
            BI.BiLogger_SendAndFree(log);
            BI.BiLogger_Flush();
            // Flush alone stores the record but delivers nothing.
            Assert.False(File.Exists(Path.Combine(dir, "BiServer.jsonl")));
            BI.BiLogger_FlushAll();

            JsonElement record = Read("BiServer.jsonl").Single();
            Assert.Equal("purchase", record.GetProperty("category").GetString());
            Assert.Equal("game", record.GetProperty("appId").GetString());
            Assert.Equal(7, record.GetProperty("version").GetInt32());
            Assert.True(DateTime.UtcNow - record.GetProperty("time").GetDateTime().ToUniversalTime() < TimeSpan.FromMinutes(1));
            JsonElement data = record.GetProperty("data");
            Assert.Equal(-5, data.GetProperty("coins").GetInt32());
            // 1 << 40 is 1,099,511,627,776, beyond the int range, so this checks the long path;
            // 0.1 must come back as the identical double.
            Assert.Equal(1L << 40, data.GetProperty("user").GetInt64());
            Assert.True(data.GetProperty("first").GetBoolean());
            Assert.Equal(0.1, data.GetProperty("price").GetDouble());
            Assert.Equal(text, data.GetProperty("item").GetString());
        }

        [Fact]
        public void CountsAndQueueStatesFollowTheRecords()
        {
            Assert.True(BI.BiLogger_Init3(1, "app", dir, "bi.db"));
            Assert.True(BI.BiLogger_IsSendQueueEmpty() && BI.BiLogger_IsFlushQueueEmpty());
            Send("a");
            Send("b");
            Assert.False(BI.BiLogger_IsSendQueueEmpty());
            Assert.False(BI.BiLogger_IsFlushQueueEmpty());
            // The two sent records sit in both queues, with nothing stored yet.
            Assert.Equal(0, BI.BiLogger_GetDBRemainRowCount());
            // Flush empties the send queue into the store (2 rows), while the flush queue keeps
            // them until FlushAll.
            BI.BiLogger_Flush();
            Assert.True(BI.BiLogger_IsSendQueueEmpty());
            Assert.False(BI.BiLogger_IsFlushQueueEmpty());
            Assert.Equal(2, BI.BiLogger_GetDBRemainRowCount());
            Send("c");
            BI.BiLogger_FlushAll();
            Assert.True(BI.BiLogger_IsSendQueueEmpty() && BI.BiLogger_IsFlushQueueEmpty());
            Assert.Equal(0, BI.BiLogger_GetDBRemainRowCount());
            // Delivery keeps the sending order across the records stored earlier and the one sent
            // just before FlushAll.
            Assert.Equal(new[] { "a", "b", "c" }, Read("BiServer.jsonl").Select(r => r.GetProperty("category").GetString()));
        }

        [Fact]
        public void VersionAndSerialFromTheMachineId()
        {
            Assert.True(BI.BiLogger_GetVersion() > 0);
            string id = File.ReadAllText("/etc/machine-id").Trim();
            byte[] buf = new byte[64];
            BI.BiLogger_GetSerialNum(buf, buf.Length);
            Assert.Equal(id, Encoding.ASCII.GetString(buf, 0, Array.IndexOf(buf, (byte)0)));
            // Eight 0xFF bytes with size 5: the call writes the id's first four characters and a
            // NUL, and leaves the last three bytes at 0xFF.
            byte[] small = Enumerable.Repeat((byte)0xFF, 8).ToArray();
            BI.BiLogger_GetSerialNum(small, 5);
            Assert.Equal(Encoding.ASCII.GetBytes(id.Substring(0, 4)).Concat(new byte[] { 0, 0xFF, 0xFF, 0xFF }), small);
        }

        [Fact]
        public void EnvironmentAndErrorLogReachTheDeliveredRecords()
        {
            Assert.True(BI.BiLogger_Init3(1, "app", dir, "bi.db"));
            BI.BiLogger_SetEnvironment("test");
            Send("a");
            // The environment is taken when a record is sent, not when it is flushed: the event
            // keeps "test" and the later error log gets "staging".
            BI.BiLogger_SetEnvironment("staging");
            BI.BiLogger_SendErrorLog(42, "disk \"full\"");
            BI.BiLogger_FlushAll();

            JsonElement[] records = Read("BiServer.jsonl");
            Assert.Equal("test", records[0].GetProperty("environment").GetString());
            Assert.Equal("staging", records[1].GetProperty("environment").GetString());
            // The error log arrives as a record whose data holds errorType and errorMessage.
            Assert.Equal(42, records[1].GetProperty("data").GetProperty("errorType").GetInt32());
            Assert.Equal("disk \"full\"", records[1].GetProperty("data").GetProperty("errorMessage").GetString());
        }
    }
}
