/*
 * Runs a text script against the RALVITEC plug-in: Main reads the script line by line, Split cuts
 * each line into words, and Run acts on the first word. Pack turns typed arguments into message
 * blocks for Message and Command. The event handlers print what the plug-in sends, decoding it
 * with the types registered by event lines, and OnEventCommand returns the replies set by answer
 * lines. After lines queue messages that the message-loop handler sends once their delay has
 * passed, counted from the start of the latest command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using RALVITEC;

namespace Example
{
    /// <summary>
    /// The host's part: creates the plug-in, answers its events and sends the lines of a script.
    /// Lines: message NAME arg... | command NAME arg... [-> type...] | event NAME type... | answer NAME arg... |
    /// after MS message NAME arg... | wait MS. Arguments b:true y:7 i:-3 u:7 d:1.25 d:nan s:text s:"two words";
    /// types b y i u d s x, after '|' the types repeat until the data end. '#' starts a comment.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Print takes this lock, so lines from the script loop and from the plug-in's event
        /// handlers do not interleave when they run on different threads.
        /// </summary>
        private static readonly object printLock = new object();
        private static readonly Dictionary<uint, string[]> eventTypes = new Dictionary<uint, string[]>();
        private static readonly Dictionary<uint, byte[]> answers = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Each entry holds an after line's delay in milliseconds, its message id and its packed
        /// arguments. Both the script loop and the message-loop handler change the list, so every
        /// access takes its lock.
        /// </summary>
        private static readonly List<Tuple<int, uint, byte[]>> pending = new List<Tuple<int, uint, byte[]>>();
        /// <summary>
        /// Restarted just before each command call; the delays of pending entries are measured
        /// against it.
        /// </summary>
        private static readonly Stopwatch commandTime = new Stopwatch();
        /// <summary>
        /// Replaces $DIR in arguments; the trailing separator is cut so that $DIR/name gives no
        /// double separator.
        /// </summary>
        private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        private static RALVITEC.RALVITEC plugin;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe SCRIPT");
                return 2;
            }
            plugin = new RALVITEC.RALVITEC();
            // The handlers are attached before any line runs, so events raised during the first
            // call are already handled.
            plugin.EventMessage += OnEventMessage;
            plugin.EventCommand += OnEventCommand;
            foreach (string line in File.ReadAllLines(args[0]))
            {
                List<string> words = Split(line);
                if (words.Count == 0) continue;
                try
                {
                    // A failing line is reported and the script goes on; Main still returns 0.
                    Run(words);
                }
                catch (Exception ex)
                {
                    Print("error in '" + line.Trim() + "': " + ex.Message);
                }
            }
            return 0;
        }

        private static void Run(List<string> words)
        {
            switch (words[0])
            {
                case "message":
                    plugin.Message(Id(words[1]), Pack(words.Skip(2)));
                    break;
                case "command":
                    int arrow = words.IndexOf("->");
                    // For "command X i:1 s:a -> i s" the arrow is at 4, so the arguments are i:1
                    // s:a and the result is decoded as i s; without an arrow every word after the
                    // name is an argument and the result prints as hex.
                    List<string> arguments = arrow < 0 ? words.Skip(2).ToList() : words.Skip(2).Take(arrow - 2).ToList();
                    // Restarting the stopwatch before the call makes the delays of after lines
                    // count from this command.
                    commandTime.Restart();
                    byte[] result = plugin.Command(Id(words[1]), Pack(arguments));
                    // Entries not sent while this command ran are dropped, so an after line
                    // applies only to the next command.
                    lock (pending) pending.Clear();
                    Print(Name(Id(words[1])) + " -> " + (result == null ? "none" : Decode(result, arrow < 0 ? null : words.Skip(arrow + 1).ToArray())));
                    break;
                case "event":
                    eventTypes[Id(words[1])] = words.Skip(2).ToArray();
                    break;
                case "answer":
                    answers[Id(words[1])] = Pack(words.Skip(2));
                    break;
                case "after":
                    // words[2] is skipped; the id is words[3] and its arguments follow, so "after
                    // 500 message NAME i:1" queues (500, id of NAME, packed i:1).
                    lock (pending) pending.Add(Tuple.Create(int.Parse(words[1]), Id(words[3]), Pack(words.Skip(4))));
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(words[1]));
                    break;
                default:
                    throw new ArgumentException("unknown line kind " + words[0]);
            }
        }

        private static void OnEventMessage(uint id, byte[] args)
        {
            if (id == RALVITECConnection.MSG_RALVITEC_EVENT_MESSAGE_LOOP)
            {
                Tuple<int, uint, byte[]> due;
                lock (pending)
                {
                    // At most one due entry is taken per loop event: the first in list order whose
                    // delay has passed. It is sent after the lock is released.
                    due = pending.FirstOrDefault(p => p.Item1 <= commandTime.ElapsedMilliseconds);
                    if (due != null) pending.Remove(due);
                }
                if (due != null) plugin.Message(due.Item2, due.Item3);
                Thread.Sleep(1);
                return;
            }
            string[] types;
            // TryGetValue leaves types null for an id with no event line, so Decode prints the
            // data as hex.
            eventTypes.TryGetValue(id, out types);
            Print("event " + Name(id) + (args == null ? "" : " " + Decode(args, types)));
        }

        private static byte[] OnEventCommand(uint id, byte[] args)
        {
            string[] types;
            eventTypes.TryGetValue(id, out types);
            Print("event " + Name(id) + (args == null ? "" : " " + Decode(args, types)));
            byte[] answer;
            // An id with no answer line gets null as its reply.
            answers.TryGetValue(id, out answer);
            return answer;
        }

        private static void Print(string text)
        {
            lock (printLock) Console.WriteLine(text);
        }

        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (!quoted && c == '#') break;
                // A quote toggles quoting and starts a word even if nothing follows, so "" yields
                // an empty word. The quote marks are dropped, so s:"two words" becomes the single
                // word s:two words.
                if (c == '"') { quoted = !quoted; word = word ?? new StringBuilder(); continue; }
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (word != null) words.Add(word.ToString());
                    word = null;
                    continue;
                }
                (word = word ?? new StringBuilder()).Append(c);
            }
            if (word != null) words.Add(word.ToString());
            return words;
        }

        private static IEnumerable<FieldInfo> Ids()
        {
            // The ids are the public uint constants of RALVITECConnection, found by reflection.
            return typeof(RALVITECConnection).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(uint));
        }

        private static uint Id(string name)
        {
            // Both the full constant name and the name without the MSG_RALVITEC_ prefix are
            // accepted.
            FieldInfo field = Ids().FirstOrDefault(f => f.Name == name || f.Name == "MSG_RALVITEC_" + name);
            if (field != null) return (uint)field.GetValue(null);
            // Otherwise the name is taken as a number: 0x1F parses as hex 31 and other text as
            // decimal. Text that is neither throws FormatException, which Main reports.
            return name.StartsWith("0x") ? uint.Parse(name.Substring(2), NumberStyles.HexNumber) : uint.Parse(name);
        }

        private static string Name(uint id)
        {
            // Only MSG_RALVITEC_ constants without MASKE in their names are searched. When several
            // share a value, the first in reflection order wins, and GetFields promises no order.
            FieldInfo field = Ids().Where(f => f.Name.StartsWith("MSG_RALVITEC_") && !f.Name.Contains("MASKE")).FirstOrDefault(f => (uint)f.GetValue(null) == id);
            // An id with no matching name prints as eight hex digits, so 255 becomes 0x000000FF.
            return field == null ? "0x" + id.ToString("X8") : field.Name.Substring("MSG_RALVITEC_".Length);
        }

        private static byte[] Pack(IEnumerable<string> arguments)
        {
            RALVITECMessageBlockWrite write = new RALVITECMessageBlockWrite();
            foreach (string argument in arguments)
            {
                // The first two characters choose the type; an argument shorter than two
                // characters throws in Substring.
                string value = argument.Substring(2).Replace("$DIR", folder);
                switch (argument.Substring(0, 2))
                {
                    case "b:": write.BooleanSet(bool.Parse(value)); break;
                    case "y:": write.ByteSet(byte.Parse(value)); break;
                    case "i:": write.IntegerSet(int.Parse(value)); break;
                    case "u:": write.UnsignedIntegerSet(uint.Parse(value)); break;
                    // nan in any letter case gives NaN; the invariant culture keeps the dot as the
                    // decimal separator whatever the locale.
                    case "d:": write.DoubleSet(value.ToLowerInvariant() == "nan" ? double.NaN : double.Parse(value, CultureInfo.InvariantCulture)); break;
                    case "s:": write.StringSet(value); break;
                    default: throw new ArgumentException("unknown argument " + argument);
                }
            }
            return write.Bytes;
        }

        private static string Decode(byte[] data, string[] types)
        {
            // Without types the raw bytes print as hex, so bytes 01 0A give 010A.
            if (types == null || types.Length == 0) return BitConverter.ToString(data).Replace("-", "");
            Reader read = new Reader(data);
            List<string> values = new List<string>();
            // With types u | s and data u, s, s, the u is read once. Each time the type list ends,
            // reading jumps back to the '|' and s repeats until the data end, giving three values.
            // With '|' last or absent the list is read once, and any trailing bytes are ignored.
            int repeat = Array.IndexOf(types, "|");
            for (int i = 0; ; i++)
            {
                if (i == types.Length)
                {
                    if (repeat < 0 || repeat == types.Length - 1 || read.AtEnd) break;
                    i = repeat;
                }
                if (types[i] == "|") continue;
                // In the repeated part, decoding stops quietly as soon as the data are used up.
                if (repeat >= 0 && i > repeat && read.AtEnd) break;
                string value = read.Value(types[i]);
                // A failed read ends decoding; the values read before it are kept.
                if (value == null) break;
                values.Add(value);
            }
            return string.Join(" ", values);
        }

        private class Reader : RALVITECMessageBlockRead
        {
            public Reader(byte[] data) : base(data) { }

            /// <summary>
            /// iOffset and iLength come from the base reader; the reader is at the end once the
            /// offset reaches the length.
            /// </summary>
            public bool AtEnd { get { return iOffset >= iLength; } }

            public string Value(string type)
            {
                bool b; byte y; int i; uint u; double d; string s;
                switch (type)
                {
                    case "b": return BooleanGet(out b) ? (b ? "true" : "false") : null;
                    case "y": return ByteGet(out y) ? y.ToString() : null;
                    case "i": return IntegerGet(out i) ? i.ToString() : null;
                    case "u": return UnsignedIntegerGet(out u) ? u.ToString() : null;
                    case "d": return DoubleGet(out d) ? d.ToString("G10", CultureInfo.InvariantCulture) : null;
                    // Carriage returns are removed and newlines shown as \n, so a string stays on
                    // one output line.
                    case "s": return StringGet(out s) ? "\"" + s.Replace("\r", "").Replace("\n", "\\n") + "\"" : null;
                    case "x":
                        // Type x is a uint length followed by that many bytes. An int plus a uint
                        // is computed as long, so a huge length fails the bound check instead of
                        // wrapping.
                        if (!UnsignedIntegerGet(out u) || iOffset + u > iLength) return null;
                        iOffset += (int)u;
                        return "<" + u + " bytes>";
                }
                throw new ArgumentException("unknown type " + type);
            }
        }
    }
}
