using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace PocketEscargot.Tests
{
    /// <summary>
    /// 另一方用户: 测试中的普通套接字
    /// </summary>
    class Peer
    {
        /// <summary>
        /// 测试结束前保持连接 (不被回收)
        /// </summary>
        public static System.Collections.Generic.List<Peer> All = new System.Collections.Generic.List<Peer>();
        public TcpClient Tcp;
        public NetworkStream Stream;

        public Peer(string server_port)
        {
            string[] sp = server_port.Split(':');
            Tcp = new TcpClient(sp[0], int.Parse(sp[1]));
            Stream = Tcp.GetStream();
            Stream.ReadTimeout = 10000;
            All.Add(this);
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            Stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 读到以prefix开头的一行, 返回按空格拆分的词
        /// </summary>
        public string[] Expect(string prefix)
        {
            while (true)
            {
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = Stream.ReadByte()) != '\n')
                {
                    Assert.AreNotEqual(-1, b, "connection closed before " + prefix);
                    line.Append((char)b);
                }
                if (line.ToString().StartsWith(prefix))
                {
                    return line.ToString().TrimEnd('\r').Split(' ');
                }
            }
        }
    }

    [TestFixture]
    public class MainFormTests
    {
        const string Header = "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=%E5%AE%8B%E4%BD%93; EF=; CO=0; CS=86; PF=0\r\n\r\n";
        static int port = 18600;
        Process server;
        string ns;
        MainForm form;
        Thread ui;

        [SetUp]
        public void Start_server()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            port += 2;
            ns = "127.0.0.1:" + port;
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ChatServer.exe") + "\" \"" + Path.Combine(bin, "../stubs/friends.txt") + "\" " + port + " " + (port + 1));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            server = Process.Start(info);
            server.StandardOutput.ReadLine();
        }

        [TearDown]
        public void Stop()
        {
            if (!ui.Join(0))
            {
                form.Invoke(new MethodInvoker(form.Close));
            }
            ui.Join(5000);
            Peer.All.ForEach(peer => peer.Tcp.Close());
            Peer.All.Clear();
            if (!server.HasExited)
            {
                server.Kill();
            }
            server.WaitForExit();
            //结束上一个聊天窗口的接收循环
            SendMessengeForm.is_login = 0;
            Thread.Sleep(300);
        }

        /// <summary>
        /// 如Program.Main启动主窗口, 并以account登录
        /// </summary>
        void Sign_in(string account)
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(delegate()
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            ui.Start();
            shown.WaitOne();
            On(delegate
            {
                form.textBox1.Text = account;
                form.textBox2.Text = "pw";
                form.textBox3.Text = ns;
                form.menuItem1.PerformClick();
                return 0;
            });
        }

        T On<T>(Func<T> f)
        {
            return (T)form.Invoke(f);
        }

        void Wait_for(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !On(condition); i++)
            {
                Thread.Sleep(100);
            }
            Assert.IsTrue(On(condition));
        }

        static Peer Peer_online(string account, string server_port)
        {
            Peer peer = new Peer(server_port);
            peer.Send("USR 1 MD5 I " + account);
            peer.Expect("USR 1 MD5 S");
            peer.Send("USR 2 MD5 S 0123");
            peer.Expect("USR 2 OK");
            peer.Send("CHG 3 NLN");
            peer.Expect("CHG 3");
            return peer;
        }

        /// <summary>
        /// peer经交换机呼叫callee, 待其聊天窗口转入后台, 返回peer的交换机连接
        /// </summary>
        Peer Call(Peer peer, string account, string callee)
        {
            peer.Expect("NLN NLN " + callee);
            peer.Send("XFR 4 SB");
            string[] xfr = peer.Expect("XFR 4");
            Peer sb = new Peer(xfr[3]);
            sb.Send("USR 1 " + account + " " + xfr[5]);
            sb.Expect("USR 1 OK");
            sb.Send("CAL 2 " + callee);
            sb.Expect("CAL 2 RINGING");
            sb.Expect("JOI " + callee);
            Wait_for(() => form.chat_form != null && !form.chat_form.Visible);
            return sb;
        }

        static void Send_msg(Peer sb, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            sb.Send("MSG 3 N " + (body.Length + 126) + "\r\n" + Header + text);
        }

        static Thread Reader_thread(object f)
        {
            return (Thread)f.GetType().GetField("th_bcg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static string Item(MainForm f, int i)
        {
            return f.listBox1.Items.Count > i ? (string)f.listBox1.Items[i] : "";
        }

        [Test]
        public void Sign_in_goes_online_for_friends()
        {
            Peer bob = Peer_online("bob", ns);
            Sign_in("alice");
            Assert.AreEqual("alice", bob.Expect("NLN NLN")[2]);
        }

        [Test]
        public void Friend_list_follows_presence_and_the_chat_window_reads_it()
        {
            Peer bob = Peer_online("bob", ns);
            Sign_in("alice");
            Wait_for(() => Item(form, 0) == "bob （在线）" && Item(form, 1) == "carol （离线）");

            On(() => form.listBox1.SelectedIndex = 0);
            form.Invoke(new MethodInvoker(form.menuItem3.PerformClick));
            Wait_for(() => form.chat_form != null && form.chat_form.name_l.Text == "bob （在线）");

            bob.Tcp.Close();
            Wait_for(() => Item(form, 0) == "bob （离线）" && form.chat_form.name_l.Text == "bob （离线）");

            //再开聊天: 上一个聊天窗口关闭, 其连接与接收线程结束
            SendMessengeForm first = On(() => form.chat_form);
            form.Invoke(new MethodInvoker(form.menuItem3.PerformClick));
            Wait_for(() => form.chat_form != first && first.IsDisposed);
            Assert.IsTrue(Reader_thread(first).Join(5000));
        }

        [Test]
        public void Chat_with_the_chosen_friend()
        {
            Peer bob = Peer_online("bob", ns);
            Sign_in("alice");
            Wait_for(() => Item(form, 0) == "bob （在线）");
            On(() => form.listBox1.SelectedIndex = 0);
            form.Invoke(new MethodInvoker(form.menuItem3.PerformClick));

            string[] rng = bob.Expect("RNG");
            Assert.AreEqual("alice", rng[5]);
            Peer sb = new Peer(rng[2]);
            sb.Send("ANS 1 bob " + rng[4] + " " + rng[1]);
            Assert.AreEqual("alice", sb.Expect("IRO 1 1 1")[4]);
            Wait_for(() => form.chat_form.Visible && form.chat_form.textBox2.Enabled);

            form.Invoke(new MethodInvoker(delegate
            {
                form.chat_form.textBox2.Text = "你好";
                form.chat_form.menuItem2.PerformClick();
            }));
            string[] msg = sb.Expect("MSG alice alice");
            byte[] payload = new BinaryReader(sb.Stream).ReadBytes(int.Parse(msg[3]));
            Assert.AreEqual(Header + "你好", Encoding.UTF8.GetString(payload));

            //服务器断开: 接收线程结束, 发不出的消息不记为已发送
            server.Kill();
            Assert.IsTrue(Reader_thread(On(() => form.chat_form)).Join(5000));
            form.Invoke(new MethodInvoker(delegate
            {
                form.chat_form.textBox2.Text = "再见";
                form.chat_form.menuItem2.PerformClick();
            }));
            Assert.AreEqual("再见", On(() => form.chat_form.textBox2.Text));
            Assert.IsFalse(File.ReadAllText("alice\\bob\\mes_save.txt").Contains("再见"));

            //交换机无法连接: 连接函数不抛出异常 (在其线程上会使程序退出)
            typeof(SendMessengeForm).GetMethod("Connect_to_Server", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(On(() => form.chat_form), null);
        }

        [Test]
        public void A_call_opens_a_hidden_chat_that_shows_each_message_whole_and_is_shown_from_the_notification()
        {
            Peer bob = Peer_online("bob", ns);
            Sign_in("alice");
            Peer sb = Call(bob, "bob", "alice");
            Send_msg(sb, "hello");
            Send_msg(sb, "x");
            Wait_for(() => form.chat_form.textBox1.Text.Contains(" bob 说]：\r\nx\r\n"));
            StringAssert.Contains(" bob 说]：\r\nhello\r\n", On(() => form.chat_form.textBox1.Text));

            //通知的"查看"显示隐藏的聊天窗口
            Button view = null;
            Wait_for(delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    foreach (Control c in f.Controls.Count > 0 ? f.Controls[0].Controls : f.Controls)
                    {
                        if (c.Text == "查看" && !f.InvokeRequired)
                        {
                            view = (Button)c;
                        }
                    }
                }
                return view != null;
            });
            form.Invoke(new MethodInvoker(view.PerformClick));
            Wait_for(() => form.chat_form.Visible);
        }

        [Test]
        public void Adding_the_caller_from_the_chat_window()
        {
            Peer alice = Peer_online("alice", ns);
            Sign_in("carol");
            Call(alice, "alice", "carol");
            Wait_for(() => form.chat_form.name_l.Text == "alice （陌生）" && form.chat_form.menuItem4.Enabled);

            form.Invoke(new MethodInvoker(form.chat_form.menuItem4.PerformClick));
            Wait_for(() => Item(form, 0) == "alice （在线）" && !form.chat_form.menuItem4.Enabled);
            Assert.AreEqual("alice （在线）", On(() => form.chat_form.name_l.Text));
        }

        [Test]
        public void Closing_the_main_window_ends_the_program()
        {
            Peer bob = Peer_online("bob", ns);
            Sign_in("alice");
            Call(bob, "bob", "alice");
            SendMessengeForm chat = On(() => form.chat_form);

            form.Invoke(new MethodInvoker(form.menuItem4.PerformClick));
            Assert.IsTrue(ui.Join(5000));
            Assert.AreEqual("alice", bob.Expect("FLN")[1]);
            foreach (object f in new object[] { form, chat })
            {
                Thread th = Reader_thread(f);
                Assert.IsTrue(!th.IsAlive || th.IsBackground);
            }
        }
    }
}
