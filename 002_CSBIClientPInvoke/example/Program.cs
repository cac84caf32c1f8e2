/*
 * Initializes the native BI logger into a new temporary folder and logs two events with int, long,
 * bool, double and string fields, plus one error record. It prints the queue states before and
 * after FlushAll, then the version, the serial number and the delivered file's contents. Each
 * record goes through Log, the AddData calls, then SendAndFree, and stays queued until FlushAll
 * writes it to BiServer.jsonl in the folder.
 */
using System;
using System.IO;
using System.Text;

namespace CSBIClientPInvoke.Example
{
    // Logs two events and an error through BI into a temporary folder, delivers them with
    // FlushAll and prints what the server's stand-in received.
    internal static class Program
    {
        private static void Main()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bi-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Takes version 3, the app id, the folder and the database file name; on a false
            // return nothing can be logged, so the program stops.
            if (!BI.BiLogger_Init3(3, "example-app", folder, "example.db"))
            {
                Console.WriteLine("BiLogger_Init3 failed");
                return;
            }
            BI.BiLogger_SetEnvironment("development");

            string[] events = { "session_start", "level_complete" };
            for (int i = 0; i < events.Length; i++)
            {
                IntPtr log = BI.BiLogger_Log(events[i]);
                BI.BiLogger_AddDataInt(log, "level", i + 1);
                // 9,876,543,210 already exceeds the int range, hence the long field; the second
                // event stores 19,753,086,420.
                BI.BiLogger_AddDataLong(log, "elapsedMs", 9876543210L * (i + 1));
                BI.BiLogger_AddDataBool(log, "firstTry", i == 0);
                BI.BiLogger_AddDataDouble(log, "score", 97.25 * (i + 1));
                BI.BiLogger_AddDataString(log, "player", "Ana \"Speedy\" Díaz");
                BI.BiLogger_SendAndFree(log);
            }
            BI.BiLogger_SendErrorLog(404, "texture not found: hero.png");
            PrintState("queued");
            BI.BiLogger_FlushAll();
            PrintState("after FlushAll");

            byte[] serial = new byte[64];
            BI.BiLogger_GetSerialNum(serial, serial.Length);
            Console.WriteLine($"version: {BI.BiLogger_GetVersion()}");
            // The serial is NUL-terminated in the 64-byte buffer, so the text ends at the first
            // zero byte.
            Console.WriteLine($"serial: {Encoding.ASCII.GetString(serial, 0, Array.IndexOf(serial, (byte)0))}");

            string delivered = Path.Combine(folder, "BiServer.jsonl");
            Console.WriteLine($"delivered ({delivered}):");
            Console.Write(File.ReadAllText(delivered));
            BI.BiLogger_Deinit();
        }

        private static void PrintState(string when)
        {
            Console.WriteLine($"{when}: send queue empty {BI.BiLogger_IsSendQueueEmpty()}, " +
                $"flush queue empty {BI.BiLogger_IsFlushQueueEmpty()}, stored rows {BI.BiLogger_GetDBRemainRowCount()}");
        }
    }
}
