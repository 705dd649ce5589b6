/*
 * Stands in for the host application the tests drive the plug-in through. It writes the scene
 * file, subscribes to the plug-in's events and sends the init message, then packs arguments into
 * message blocks and unpacks boolean and text answers. Events is filled from the plug-in's event
 * handler under a lock, which every reader also takes. Answer and Loop are hooks that tests
 * replace to reply to commands or act during the plug-in's message loop. Parallel test runs are
 * disabled because each Host rewrites one scene file and the process-wide current folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using R = RALVITEC.RALVITECConnection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RALVITEC.Tests
{
    /// <summary>The host's part: creates the plug-in, answers its events and packs the arguments of a call.</summary>
    public class Host
    {
        public readonly RALVITEC Plugin = new RALVITEC();
        public readonly List<KeyValuePair<uint, byte[]>> Events = new List<KeyValuePair<uint, byte[]>>();
        public Func<uint, byte[], byte[]> Answer = (id, args) => null;
        public Action Loop = () => { };
        /// <summary>
        /// The folder of the test assembly, which holds the driver and receives the scene file.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath);

        /// <summary>A host whose simulated world is the given scene (written as Simulator.scene into the current folder).</summary>
        public Host(string scene = "")
        {
            // The scene file is written into this folder, which is also set as the current
            // directory.
            Environment.CurrentDirectory = Folder;
            File.WriteAllText(Path.Combine(Folder, "Simulator.scene"), scene);
            Plugin.EventMessage += (id, args) =>
            {
                // Message-loop events are not recorded. They run the Loop hook and yield 1 ms, so
                // a test can act while a long command is in progress.
                if (id == R.MSG_RALVITEC_EVENT_MESSAGE_LOOP)
                {
                    Loop();
                    Thread.Sleep(1);
                    return;
                }
                lock (Events) Events.Add(new KeyValuePair<uint, byte[]>(id, args));
            };
            // Requests from the plug-in are answered by the replaceable Answer hook, which by
            // default returns null.
            Plugin.EventCommand += (id, args) => Answer(id, args);
            // Init is sent last, after both handlers are subscribed.
            Message(R.MSG_RALVITEC_INIT, "Tests", Folder);
        }

        /// <summary>Driver loaded, sensor created and connected over USB.</summary>
        public static Host Connected(string scene)
        {
            Host host = new Host("connections Usb\n" + scene);
            if (!host.CommandOk(R.MSG_RALVITEC_DRIVER_LOAD, "Simulator.dll") || !host.CommandOk(R.MSG_RALVITEC_SENSOR_CREATE) ||
                !host.CommandOk(R.MSG_RALVITEC_SENSOR_CONNECT, R.RALVITEC_SENSOR_CONNECT_USB))
                throw new InvalidOperationException("not connected: " + string.Join(" | ", host.Texts()));
            return host;
        }

        public static byte[] Pack(object[] args)
        {
            RALVITECMessageBlockWrite obWrite = new RALVITECMessageBlockWrite();
            foreach (object arg in args)
            {
                // Encoding follows the boxed runtime type, so 15 and 15u are written differently.
                // Any other type is cast to string, which throws InvalidCastException for a
                // non-string value.
                if (arg is bool) obWrite.BooleanSet((bool)arg);
                else if (arg is byte) obWrite.ByteSet((byte)arg);
                else if (arg is int) obWrite.IntegerSet((int)arg);
                else if (arg is uint) obWrite.UnsignedIntegerSet((uint)arg);
                else if (arg is double) obWrite.DoubleSet((double)arg);
                else obWrite.StringSet((string)arg);
            }
            return obWrite.Bytes;
        }

        public void Message(uint id, params object[] args)
        {
            Plugin.Message(id, Pack(args));
        }

        /// <summary>The answer, or null when the plug-in gave none.</summary>
        public RALVITECMessageBlockRead Command(uint id, params object[] args)
        {
            byte[] result = Plugin.Command(id, Pack(args));
            return result == null ? null : new RALVITECMessageBlockRead(result);
        }

        public bool CommandOk(uint id, params object[] args)
        {
            RALVITECMessageBlockRead result = Command(id, args);
            bool ok;
            // True only when an answer exists, its first value reads as a boolean, and that
            // boolean is true.
            return result != null && result.BooleanGet(out ok) && ok;
        }

        /// <summary>The texts of the EVENT_MESSAGE and EVENT_STATUS_MESSAGE events so far.</summary>
        public List<string> Texts(uint id = R.MSG_RALVITEC_EVENT_MESSAGE)
        {
            lock (Events)
            {
                // Takes the first string of each matching event, so events without one add null.
                return Events.Where(e => e.Key == id).Select(e =>
                {
                    string text;
                    new RALVITECMessageBlockRead(e.Value).StringGet(out text);
                    return text;
                }).ToList();
            }
        }

        public List<byte[]> EventsOf(uint id)
        {
            // Returns a copy made under the lock, so callers can enumerate it while new events
            // arrive.
            lock (Events) return Events.Where(e => e.Key == id).Select(e => e.Value).ToList();
        }
    }
}
