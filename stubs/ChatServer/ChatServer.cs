// Stand-in for the chat service's notification server and switchboard, which can't be had here.
// It speaks shared/protocol.md on loopback: sign-in (any password is taken), friend lists read from a
// text file (a line "account friend" puts friend on account's list), presence, cookies and session ids,
// ringing, and relaying each message to the other members of a chat.
// Usage: mono ChatServer.exe [friends file] [notification port] [switchboard port] [host handed out]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChatServer
{
    class Session
    {
        public string Id;
        public List<Client> Members = new List<Client>();
    }

    class Client
    {
        public TcpClient Tcp;
        public Stream Stream;
        public string Account;
        public string Status;
        public Session Session;

        public string ReadLine()
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = Stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        public void Send(string line, byte[] payload = null)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                Stream.Write(bytes, 0, bytes.Length);
                if (payload != null)
                {
                    Stream.Write(payload, 0, payload.Length);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    static class Program
    {
        static readonly object sync = new object();
        static readonly Dictionary<string, List<string>> lists = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, Client> online = new Dictionary<string, Client>();
        static readonly Dictionary<string, string> xfr_cookies = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> ring_cookies = new Dictionary<string, string[]>();
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        static readonly Random random = new Random();
        static string switchboard;

        static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : "friends.txt";
            int ns_port = args.Length > 1 ? int.Parse(args[1]) : 1863;
            int sb_port = args.Length > 2 ? int.Parse(args[2]) : 1864;
            switchboard = (args.Length > 3 ? args[3] : "127.0.0.1") + ":" + sb_port;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] w = line.Split(' ');
                if (w.Length == 2)
                {
                    List_of(w[0]).Add(w[1]);
                }
            }
            Listen(sb_port, false);
            Listen(ns_port, true);
            Console.WriteLine("notification port " + ns_port + ", switchboard " + switchboard);
        }

        static List<string> List_of(string account)
        {
            if (!lists.ContainsKey(account))
            {
                lists[account] = new List<string>();
            }
            return lists[account];
        }

        static string New_id()
        {
            return random.Next(100000000, 999999999).ToString();
        }

        static void Listen(int port, bool notification)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread th = new Thread(delegate()
            {
                while (true)
                {
                    Client c = new Client();
                    c.Tcp = listener.AcceptTcpClient();
                    c.Stream = c.Tcp.GetStream();
                    new Thread(delegate() { Serve(c, notification); }).Start();
                }
            });
            th.Start();
        }

        static void Serve(Client c, bool notification)
        {
            try
            {
                string line;
                while ((line = c.ReadLine()) != null)
                {
                    string[] w = line.Split(' ');
                    byte[] payload = null;
                    if (w[0] == "MSG" && w.Length > 3)
                    {
                        payload = new BinaryReader(c.Stream).ReadBytes(int.Parse(w[3]));
                    }
                    lock (sync)
                    {
                        if (w.Length < 2) { }
                        else if (notification) Notification(c, w);
                        else Switchboard(c, w, payload);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (sync)
            {
                Disconnect(c);
            }
        }

        static void Notification(Client c, string[] w)
        {
            string t = w[1];
            string me = c.Account;
            if (w[0] == "USR" && w.Length > 4 && w[3] == "I")
            {
                c.Account = w[4];
                c.Send("USR " + t + " MD5 S " + New_id());
            }
            else if (me == null) { }
            else if (w[0] == "USR")
            {
                c.Send("USR " + t + " OK " + me + " " + me);
            }
            else if (w[0] == "SYN")
            {
                foreach (string f in List_of(me))
                {
                    c.Send("LST " + t + " FL " + f + " " + f);
                }
            }
            else if (w[0] == "CHG" && w.Length > 2)
            {
                c.Status = w[2];
                online[me] = c;
                c.Send("CHG " + t + " " + c.Status);
                foreach (string f in List_of(me))
                {
                    if (online.ContainsKey(f))
                    {
                        c.Send("ILN " + t + " " + online[f].Status + " " + f + " " + f);
                    }
                }
                foreach (Client u in online.Values)
                {
                    if (u != c && List_of(u.Account).Contains(me))
                    {
                        u.Send("NLN " + c.Status + " " + me + " " + me);
                    }
                }
            }
            else if (w[0] == "XFR")
            {
                string cookie = New_id();
                xfr_cookies[cookie] = me;
                c.Send("XFR " + t + " SB " + switchboard + " CKI " + cookie);
            }
            else if (w[0] == "ADD" && w.Length > 3)
            {
                string f = w[3];
                if (!List_of(me).Contains(f))
                {
                    List_of(me).Add(f);
                }
                c.Send("ADD " + t + " FL 1 " + f + " " + f);
                if (online.ContainsKey(f))
                {
                    c.Send("ILN " + t + " " + online[f].Status + " " + f + " " + f);
                }
            }
        }

        static void Switchboard(Client c, string[] w, byte[] payload)
        {
            string t = w[1];
            string[] ring;
            if (w[0] == "USR" && w.Length > 3 && xfr_cookies.ContainsKey(w[3]) && xfr_cookies[w[3]] == w[2])
            {
                xfr_cookies.Remove(w[3]);
                c.Account = w[2];
                c.Session = new Session();
                c.Session.Id = New_id();
                c.Session.Members.Add(c);
                sessions[c.Session.Id] = c.Session;
                c.Send("USR " + t + " OK " + c.Account + " " + c.Account);
            }
            else if (w[0] == "ANS" && w.Length > 4 && ring_cookies.TryGetValue(w[3], out ring) && ring[0] == w[2] && ring[1] == w[4] && sessions.ContainsKey(w[4]))
            {
                ring_cookies.Remove(w[3]);
                c.Account = w[2];
                c.Session = sessions[w[4]];
                List<Client> members = c.Session.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    c.Send("IRO " + t + " " + (i + 1) + " " + members.Count + " " + members[i].Account + " " + members[i].Account);
                }
                c.Send("ANS " + t + " OK");
                foreach (Client m in members)
                {
                    m.Send("JOI " + c.Account + " " + c.Account);
                }
                members.Add(c);
            }
            else if (c.Session == null)
            {
                c.Tcp.Close();
            }
            else if (w[0] == "CAL" && w.Length > 2)
            {
                c.Send("CAL " + t + " RINGING " + c.Session.Id);
                if (online.ContainsKey(w[2]))
                {
                    string cookie = New_id();
                    ring_cookies[cookie] = new string[] { w[2], c.Session.Id };
                    online[w[2]].Send("RNG " + c.Session.Id + " " + switchboard + " CKI " + cookie + " " + c.Account + " " + c.Account);
                }
            }
            else if (w[0] == "MSG" && payload != null)
            {
                foreach (Client m in c.Session.Members)
                {
                    if (m != c)
                    {
                        m.Send("MSG " + c.Account + " " + c.Account + " " + payload.Length, payload);
                    }
                }
            }
        }

        static void Disconnect(Client c)
        {
            c.Tcp.Close();
            if (c.Session != null)
            {
                c.Session.Members.Remove(c);
            }
            else if (c.Account != null && online.ContainsKey(c.Account) && online[c.Account] == c)
            {
                online.Remove(c.Account);
                foreach (Client u in online.Values)
                {
                    if (List_of(u.Account).Contains(c.Account))
                    {
                        u.Send("FLN " + c.Account);
                    }
                }
            }
        }
    }
}
