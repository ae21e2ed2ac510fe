// Stand-in for a board on USB (no Android API): it answers each write by the first reply rule
// whose prefix starts the written bytes ("<hex prefix> => <hex reply>", "*" for any write,
// "#" starts a comment), and keeps the writes and control transfers it was sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace StandIn
{
    public class Board
    {
        private readonly List<KeyValuePair<byte[], byte[]>> m_Rules = new List<KeyValuePair<byte[], byte[]>>();
        private readonly List<byte[]> m_Incoming = new List<byte[]>();

        public List<byte[]> Writes { get; } = new List<byte[]>();
        public List<string> ControlTransfers { get; } = new List<string>();
        internal bool Attached { get; private set; }

        public Board(string rules)
        {
            foreach (string line in rules.Split('\n'))
            {
                string rule = line.Split('#')[0].Trim();
                if (rule.Length == 0)
                {
                    continue;
                }
                string[] parts = rule.Split(new[] { "=>" }, StringSplitOptions.None);
                string prefix = parts[0].Trim();
                m_Rules.Add(new KeyValuePair<byte[], byte[]>(prefix == "*" ? new byte[0] : Hex(prefix), Hex(parts[1])));
            }
        }

        public static byte[] Hex(string text)
        {
            return Convert.FromHexString(string.Concat(text.Where(c => !char.IsWhiteSpace(c))));
        }

        internal int Write(byte[] data, int length)
        {
            byte[] written = data.Take(length).ToArray();
            lock (m_Incoming)
            {
                if (!Attached)
                {
                    return -1;
                }
                Writes.Add(written);
                foreach (KeyValuePair<byte[], byte[]> rule in m_Rules)
                {
                    if (written.Length >= rule.Key.Length && written.Take(rule.Key.Length).SequenceEqual(rule.Key))
                    {
                        m_Incoming.Add(rule.Value);
                        Monitor.PulseAll(m_Incoming);
                        break;
                    }
                }
            }
            return length;
        }

        /// <summary>Waits up to the timeout for a reply; hands out at most length bytes of it, the rest on the next read.</summary>
        internal int Read(byte[] buffer, int length, int timeoutMs)
        {
            lock (m_Incoming)
            {
                if (m_Incoming.Count == 0 && Attached)
                {
                    Monitor.Wait(m_Incoming, timeoutMs);
                }
                if (m_Incoming.Count == 0 || !Attached)
                {
                    return -1;
                }
                byte[] reply = m_Incoming[0];
                m_Incoming.RemoveAt(0);
                int count = Math.Min(length, reply.Length);
                Array.Copy(reply, buffer, count);
                if (count < reply.Length)
                {
                    m_Incoming.Insert(0, reply.Skip(count).ToArray());
                }
                return count;
            }
        }

        internal int ControlTransfer(int requestType, int request, int value, int index, byte[] buffer, int length)
        {
            lock (m_Incoming)
            {
                ControlTransfers.Add($"{requestType:X2} {request:X2} {value:X4} {index:X4} {Convert.ToHexString(buffer ?? new byte[0], 0, length)}");
            }
            return length;
        }

        internal void SetAttached(bool attached)
        {
            lock (m_Incoming)
            {
                Attached = attached;
                Monitor.PulseAll(m_Incoming);
            }
        }
    }
}
