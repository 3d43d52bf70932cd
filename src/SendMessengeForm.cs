/*
 * Runs one chat conversation with another account over its own TCP connection. On load it copies
 * the caller-set properties into static fields, restores the saved log and last known status from
 * a per-contact folder, then starts a background thread that logs in, invites the other account,
 * and loops reading server lines. Input stays disabled until the other side joins. Incoming
 * message bodies are read by byte count, appended to a log file and the display, and announced by
 * a notification when the window is in the background. Sending writes a command header and a UTF-8
 * body directly to the shared stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace PocketEscargot
{
    public class SendMessengeForm : System.Windows.Forms.Form
    {
        public static string s_name = "";
        public static string o_name = "";

        /// <summary>
        /// Login key sent with USR or ANS; Load refuses to connect when it is empty.
        /// </summary>
        public static string key = "";
        /// <summary>
        /// Reply key. When it is non-empty the login uses ANS instead of USR, and Frm_show_hide
        /// hides the window instead of showing it.
        /// </summary>
        public static string key_2 = "";

        public static string server = "";
        public static int port = 0;

        /// <summary>
        /// Transaction number placed in outgoing commands; replaced by the server's number plus one
        /// on USR OK, CAL and IRO lines.
        /// </summary>
        public static int trid = 1;

        /// <summary>
        /// Any nonzero value keeps the receive loop in Reader running; set to 1 just before login.
        /// </summary>
        public static int is_login = 0;

        public static string send_temp = "";
        /// <summary>
        /// Set to "1" before login so only the first USR OK reply triggers the CAL invitation, then
        /// cleared.
        /// </summary>
        public static string user_temp = "";

        /// <summary>
        /// Last status code shown by Change_name_zhuangtai; 5 (stranger) is the only value that
        /// lets the add-friend menu act.
        /// </summary>
        public static int zhuangtai_temp = 5;

        /// <summary>
        /// Body byte count taken from an incoming MSG length, held until the X-MMS-IM-Format header
        /// line arrives.
        /// </summary>
        public static int msg_temp = 0;
        /// <summary>
        /// When positive, the next read takes that many body bytes (plus the blank line) instead of
        /// one text line; reset to 0 after the body is shown.
        /// </summary>
        public static int msg_temp_2 = 0;

        /// <summary>
        ///聊天窗口显示与否 (0代表窗口存在且在前端显示,1代表窗口存在且在后台运行)
        /// </summary>
        public static int frm_show_or_hide = 0;

        /// <summary>
        /// 上一条消息剩余内容
        /// </summary>
        public static string msg_more_temp = "";

        private System.Windows.Forms.MainMenu mainMenu1;
        private Splitter splitter1;
        public Label name_l;
        public TextBox textBox1;
        public TextBox textBox2;
        public MenuItem menuItem1;
        public MenuItem menuItem2;
        public PictureBox name_p;
        public MenuItem menuItem4;
        public MenuItem menuItem3;
        private Microsoft.WindowsCE.Forms.Notification notification1;
        private MainForm _parentForm;

        private Thread th_bcg;

        /// <summary>
        /// Last buffer handed to Sender; Sender_v writes whatever it holds.
        /// </summary>
        public static byte[] send_temp_bytes;

        private static TcpClient tcp_client;
        private static NetworkStream tcp_stream;
        private static StreamReader tcp_reader;
        private static StreamWriter tcp_writer;

        /// <summary>
        /// Set by the caller through the get_ properties before the form loads; Load copies them
        /// into the static fields above.
        /// </summary>
        private string s_name_value;
        private string o_name_value;
        private string key_value;
        private string key_2_value;
        private string server_value;
        private int port_value;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                //关闭连接, 结束接收线程
                if (tcp_client != null)
                {
                    // Closing the client makes later stream reads fail, which Reader treats as a
                    // disconnect and leaves its loop.
                    tcp_client.Close();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SendMessengeForm));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.name_l = new System.Windows.Forms.Label();
            this.name_p = new System.Windows.Forms.PictureBox();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.notification1 = new Microsoft.WindowsCE.Forms.Notification();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // menuItem1
            // 
            this.menuItem1.MenuItems.Add(this.menuItem4);
            this.menuItem1.MenuItems.Add(this.menuItem3);
            this.menuItem1.Text = "选项";
            // 
            // menuItem4
            // 
            this.menuItem4.Text = "添加到好友";
            this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "退出";
            this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "发送";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // name_l
            // 
            this.name_l.BackColor = System.Drawing.SystemColors.Control;
            this.name_l.Font = new System.Drawing.Font("Tahoma", 9.0F, System.Drawing.FontStyle.Bold);
            this.name_l.Location = new System.Drawing.Point(29, 5);
            this.name_l.Name = "name_l";
            this.name_l.Size = new System.Drawing.Size(208, 20);
            this.name_l.Text = "用户名";
            // 
            // name_p
            // 
            this.name_p.BackColor = System.Drawing.SystemColors.Control;
            this.name_p.Location = new System.Drawing.Point(3, 5);
            this.name_p.Name = "name_p";
            this.name_p.Size = new System.Drawing.Size(20, 20);
            this.name_p.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter1.Location = new System.Drawing.Point(0, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(240, 29);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.Location = new System.Drawing.Point(0, 28);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(240, 161);
            this.textBox1.TabIndex = 6;
            // 
            // textBox2
            // 
            this.textBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox2.Location = new System.Drawing.Point(0, 187);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox2.Size = new System.Drawing.Size(240, 81);
            this.textBox2.TabIndex = 7;
            this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
            // 
            // notification1
            // 
            this.notification1.Caption = "Pocket Escargot";
            this.notification1.Icon = ((System.Drawing.Icon)(resources.GetObject("notification1.Icon")));
            this.notification1.InitialDuration = 15;
            this.notification1.Text = "";
            // 
            // SendMessengeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.name_l);
            this.Controls.Add(this.name_p);
            this.Controls.Add(this.splitter1);
            this.Menu = this.mainMenu1;
            this.Name = "SendMessengeForm";
            this.Text = "发送消息";
            this.Load += new System.EventHandler(this.SendMessengeForm_Load_1);
            this.ResumeLayout(false);

        }
        #region get and set

        /// <summary>
        /// Plain backing-field properties the caller fills in before the form is shown.
        /// </summary>
        public string get_s_name
        {
            get { return s_name_value; }
            set { s_name_value = value; }
        }

        public string get_o_name
        {
            get { return o_name_value; }
            set { o_name_value = value; }
        }


        public string get_key
        {
            get { return key_value; }
            set { key_value = value; }
        }

        public string get_key_2
        {
            get { return key_2_value; }
            set { key_2_value = value; }
        }

        public string get_server
        {
            get { return server_value; }
            set { server_value = value; }
        }

        public int get_port
        {
            get { return port_value; }
            set { port_value = value; }
        }

        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 聊天窗口
        /// </summary>
        public SendMessengeForm(MainForm parent)
        {
            this.InitializeComponent();
            this._parentForm = parent;

            // Link clicks in the notification come back through OnResponseSubmitted.
            notification1.ResponseSubmitted += new Microsoft.WindowsCE.Forms.ResponseSubmittedEventHandler(this.OnResponseSubmitted);
            //聊天窗口激活状态事件订阅
            this.Activated += new EventHandler(this.SendMessengeForm_Activated);
            // Activation state decides whether an incoming message also raises a notification.
            this.Deactivate += new EventHandler(this.SendMessengeForm_Deactivate);
        }

        /// <summary>
        /// 聊天窗口激活状态函数
        /// </summary>
        private void SendMessengeForm_Activated(object sender, EventArgs e)
        {
            //窗口为静止存在
            frm_show_or_hide = 0;
        }

        /// <summary>
        /// Read by Add_Mes_to_Textbox1 when deciding whether to notify.
        /// </summary>
        private void SendMessengeForm_Deactivate(object sender, EventArgs e)
        {
            //窗口为后台运行
            frm_show_or_hide = 1;
        }

        /// <summary>
        /// 聊天窗口载入事件
        /// </summary>
        private void SendMessengeForm_Load_1(object sender, EventArgs e)
        {
            DirectoryInfo mydic;

            //初始化字符串
            s_name = "";
            o_name = "";

            key = "";
            key_2 = "";

            server = "";
            port = 0;

            //获取本人与对方账号
            s_name = get_s_name;
            o_name = get_o_name;
            //获取登录密钥
            key = get_key;

            //获取返回密钥
            key_2 = get_key_2;

            //获取服务器地址
            server = get_server;

            //获取端口
            port = get_port;

            //激活textbox2
            Ji_Huo_Guan_Bi_Textbox2();

            //激活或关闭send按钮
            Ji_Huo_Guan_Bi_Send_button();

            //显示已存聊天记录
            if (s_name != "" && o_name != "" && key != "" && server != "" && port != 0)
            {
                // Per-contact folder under the program directory, own account then other account;
                // Create does nothing if it already exists.
                mydic = new DirectoryInfo(juedui_path() + s_name + "\\" + o_name + "\\");
                mydic.Create();

                //显示已有聊天记录
                if (File.Exists(juedui_path() + s_name + "\\" + o_name + "\\" + "mes_save.txt"))
                {
                    //显示当前好友记录
                    try
                    {
                        // A read failure is ignored, leaving the log area as it was.
                        textBox1.Text += Txt_File_Reader(juedui_path() + s_name + "\\" + o_name + "\\" + "mes_save.txt");
                    }
                    catch { }
                }

                //获得此好友上一次状态
                if (File.Exists(juedui_path() + s_name + "\\" + o_name + "\\" + "fri_zhuangtai_c.txt"))
                {
                    int zhuangtai_reader_temp_1;

                    try
                    {
                        // The file holds one status code; any read or parse failure falls back to
                        // 5, shown as a stranger.
                        zhuangtai_reader_temp_1 = int.Parse(Txt_File_Reader(juedui_path() + s_name + "\\" + o_name + "\\" + "fri_zhuangtai_c.txt"));
                        Change_name_zhuangtai(get_o_name, zhuangtai_reader_temp_1);
                    }
                    catch
                    {
                        Change_name_zhuangtai(get_o_name, 5);
                    }
                }
                else
                {
                    //设置为不在线
                    Change_name_zhuangtai(get_o_name, 5);
                }
                //强制滚动
                MethodInvoker miup = delegate
                {
                    textBox1.SelectionStart = textBox1.Text.Length;
                    textBox1.ScrollToCaret();
                };
                // Queued with BeginInvoke so the scroll runs on the UI thread after Load returns.
                this.BeginInvoke(miup);


                // The connection and its blocking read loop run on a background thread so the
                // window stays responsive and the thread does not keep the process alive.
                th_bcg = new Thread(new ThreadStart(Connect_to_Server));
                th_bcg.IsBackground = true;
                th_bcg.Start();
            }
            else
            {
                // Reached when either account, the login key, the server or the port is missing;
                // the reply key may be empty.
                MessageBox.Show("没有可用的KEY！");
                this.Close();
            }
        }

        #region 函数部分
        /// <summary>
        /// Parameterless delegate used to queue UI updates with BeginInvoke, mostly from the
        /// receive thread.
        /// </summary>
        public delegate void MethodInvoker();
        /// <summary>
        /// 网络连接函数
        /// </summary>
        private void Connect_to_Server()
        {
            #region 连接服务器

            try
            {
                // On a connection failure the thread just returns, so input stays disabled with
                // the wait label.
                tcp_client = new TcpClient(server, port);
            }
            catch (SocketException)
            {
                //服务器无法连接
                return;
            }
            tcp_stream = tcp_client.GetStream();
            // Incoming text is decoded as UTF-8; outgoing commands go through Sender, which writes
            // bytes to the same stream directly.
            tcp_reader = new StreamReader(tcp_stream, Encoding.UTF8);
            tcp_writer = new StreamWriter(tcp_stream, Encoding.ASCII) { AutoFlush = true };

            user_temp = "1";

            //连接参数sen_USR
            is_login = 1;
            //有key与key2则执行ANS
            if (key_2 == "")
            {
                // Without a reply key the login is USR; with one it is ANS carrying both keys.
                // Both use transaction 1.
                Sender("USR 1 " + s_name + " " + key + "\r\n");
            }
            else
            {
                Sender("ANS 1 " + s_name + " " + key_2 + " " + key + "\r\n");
            }
            // Blocks here until the connection ends.
            Reader();
            #endregion
        }


        /// <summary>
        /// Shows and activates the window when there is no reply key, otherwise hides it; queued
        /// onto the UI thread so any thread may call it.
        /// </summary>
        public void Frm_show_hide()
        {
            MethodInvoker miup = delegate
            {
                if (key_2 == "")
                {
                    this.Show();
                    this.Activate();
                }
                else
                {
                    this.Hide();
                }
            };

            this.BeginInvoke(miup);
        }


        /// <summary>
        /// 激活或关闭textbox2函数
        /// </summary>
        private void Ji_Huo_Guan_Bi_Textbox2()
        {
            // Toggles rather than sets: Load's call disables input and shows the wait label, and
            // the next call from a JOI or IRO line enables it again.
            MethodInvoker miup = delegate
            {
                if (textBox2.Enabled == false)
                {
                    textBox2.Enabled = true;

                    this.menuItem2.Text = "发送";
                }
                else
                {
                    textBox2.Enabled = false;

                    textBox2.Text = "";
                    this.menuItem2.Text = "请稍等";
                }
            };

            this.BeginInvoke(miup);
        }

        /// <summary>
        /// 发送功能生效判断
        /// </summary>
        private void Ji_Huo_Guan_Bi_Send_button()
        {
            // Send is enabled only while the input box holds text; this runs again on every text
            // change.
            MethodInvoker miup = delegate
            {
                if (textBox2.Text != "")
                {
                    this.menuItem2.Enabled = true;
                }
                else
                {
                    this.menuItem2.Enabled = false;
                }
            };

            this.BeginInvoke(miup);
        }

        /// <summary>
        /// 窗口好友状态更改
        /// </summary>
        public void Change_name_zhuangtai(string o_fri_name, int zhuangtai_num)
        {
            // Maps status codes 0 online, 1 offline, 2 busy, 3 away and 5 stranger to a label
            // suffix and icon; any other code changes nothing but still refreshes.
            this.BeginInvoke(new MethodInvoker(delegate
            {
                if (zhuangtai_num == 0)
                {
                    this.name_l.Text = o_fri_name + " （在线）";

                    this.name_p.Image = PocketEscargot.Properties.Resources._1_2;

                    this.menuItem4.Enabled = false;

                    zhuangtai_temp = 0;
                }
                else if (zhuangtai_num == 1)
                {
                    this.name_l.Text = o_fri_name + " （离线）";

                    this.name_p.Image = PocketEscargot.Properties.Resources._2_2;

                    this.menuItem4.Enabled = false;

                    zhuangtai_temp = 1;
                }
                else if (zhuangtai_num == 3)
                {
                    this.name_l.Text = o_fri_name + " （离开）";

                    this.name_p.Image = PocketEscargot.Properties.Resources._4_2;

                    this.menuItem4.Enabled = false;

                    zhuangtai_temp = 3;
                }
                else if (zhuangtai_num == 2)
                {
                    this.name_l.Text = o_fri_name + " （忙碌）";

                    this.name_p.Image = PocketEscargot.Properties.Resources._3_2;

                    this.menuItem4.Enabled = false;

                    zhuangtai_temp = 2;
                }
                else if (zhuangtai_num == 5)
                {
                    this.name_l.Text = o_fri_name + " （陌生）";

                    this.name_p.Image = PocketEscargot.Properties.Resources._5_2;

                    // Only a stranger can be added as a friend.
                    this.menuItem4.Enabled = true;

                    zhuangtai_temp = 5;
                }
                this.Refresh();
            }));
        }
        /// <summary>
        /// 接收函数
        /// </summary>
        private void Reader()
        {
            // Each pass either reads a pending message body or one protocol line and dispatches on
            // its first space-separated word; lines starting with other words are ignored.
            while (is_login != 0)
            {
                string temp = "";
                try
                {
                    if (msg_temp_2 > 0)
                    {
                        // The body read uses the byte count from the MSG line, so it must come
                        // right after the header lines.
                        Add_Mes_to_Textbox1(new_ReadLine(), o_name);
                        msg_temp_2 = 0;
                    }
                    else
                    {
                        temp = new_ReadLine();

                        if (temp != "")
                        {
                            string[] temp_sp = temp.Split(' ');

                            //第4步所收到的推送
                            if (temp_sp[0] == "USR" && temp_sp[2] == "OK" && user_temp == "1")
                            {
                                //下一个交易号
                                trid = int.Parse(temp_sp[1]) + 1;
                                // First USR OK reply: invite the other account with CAL using the
                                // next transaction number.
                                Sender("CAL " + trid + " " + o_name + "\r\n");

                                //清空user_temp
                                user_temp = "";
                            }
                            //发起开场会话
                            //接受开场会话
                            else if (temp_sp[0] == "CAL")
                            {
                                // Only advances the transaction number.
                                trid = int.Parse(temp_sp[1]) + 1;
                            }
                            //对方加入会话
                            else if (temp_sp[0] == "JOI")
                            {
                                //激活textbox2控件
                                Ji_Huo_Guan_Bi_Textbox2();
                                Ji_Huo_Guan_Bi_Send_button();
                            }
                            //取得会话即将开始
                            else if (temp_sp[0] == "IRO")
                            {
                                trid = int.Parse(temp_sp[1]) + 1;

                                //激活textbox2控件
                                Ji_Huo_Guan_Bi_Textbox2();
                                Ji_Huo_Guan_Bi_Send_button();
                            }
                            //msg (消息本体)
                            else if (temp_sp[0] == "MSG")
                            {
                                // The MSG length covers the 126-byte fixed header block plus the
                                // body, so the body size is the difference; for example, 131 gives
                                // 5. A length of 126 or less records no body.
                                if (int.Parse(temp_sp[3]) > 126)
                                {
                                    msg_temp = int.Parse(temp_sp[3]) - 126;
                                }
                            }
                            else if (temp_sp[0] == "X-MMS-IM-Format:" && msg_temp > 0)
                            {
                                // Arms the body read for the next pass; the blank line after the
                                // headers is still unread and is consumed together with the body.
                                msg_temp_2 = msg_temp;
                                msg_temp = 0;
                            }
                        }
                    }
                }
                //连接已断开或已关闭
                catch (IOException)
                {
                    // End of stream from new_ReadLine is an IOException, so a server disconnect
                    // also ends the loop here.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch { }
            }
        }
        /// <summary>
        /// 特制字节流发送
        /// </summary>
        private bool Sender(string inf)
        {
            // Commands are encoded as ASCII.
            send_temp_bytes = Encoding.ASCII.GetBytes(inf);

            return Sender_v();
        }
        /// <summary>
        /// Raw overload used for the UTF-8 message body.
        /// </summary>
        private bool Sender(byte[] inf)
        {
            send_temp_bytes = inf;

            return Sender_v();
        }

        /// <returns>是否已发出</returns>
        private bool Sender_v()
        {
            // Any failure, including having no connection yet, returns false instead of throwing.
            try
            {
                tcp_stream.Write(send_temp_bytes, 0, send_temp_bytes.Length);
                tcp_stream.Flush();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 取绝对地址函数
        /// </summary>
        internal static string juedui_path()
        {
            // Drops the last backslash-separated segment, the file name, and keeps a trailing
            // backslash; "\A\B\App.exe" becomes "\A\B\".
            string fileName = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            char[] div = { '\\' };
            string[] temp = fileName.Split(div);
            string file = "";
            for (int i = 0; i < temp.Length - 1; i++)
            {
                file = file + temp[i] + "\\";
            }
            return file;
        }

        /// <summary>
        /// 文本文件生成、重写
        /// </summary>
        private void Txt_File_Writer(string inf, string path)
        {
            // Creates or overwrites the file with the text as is.
            using (StreamWriter cout1 = new StreamWriter(path))
            {
                cout1.Write(inf);
            }
        }
        /// <summary>
        /// 文本文件添加
        /// </summary>
        private void Txt_File_Writer_Add(string inf, string path)
        {
            // Appends with WriteLine, so each entry ends with an extra line break.
            using (StreamWriter cout1 = new StreamWriter(path, true))
            {
                cout1.WriteLine(inf);
            }
        }

        /// <summary>
        /// 文本文件读取
        /// </summary>
        /// <return>文件内容</return>
        private string Txt_File_Reader(string path)
        {
            using (StreamReader cin1 = new StreamReader(path))
            {
                return cin1.ReadToEnd();
            }
        }

        /// <summary>
        /// 发送消息函数
        /// </summary>
        private void menuItem2_Click(object sender, EventArgs e)
        {
            if (textBox2.Text != "")
            {
                byte[] mes_byte = Encoding.UTF8.GetBytes(textBox2.Text);
                // The declared length counts the 126-byte header block after the command line plus
                // the UTF-8 body; "hi" gives 2 + 126 = 128.
                int mes_byte_len = mes_byte.Length + 126;

                //发送失败则不记为已发送, 消息留在输入框
                if (Sender("MSG " + trid + " N " + mes_byte_len + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=%E5%AE%8B%E4%BD%93; EF=; CO=0; CS=86; PF=0\r\n\r\n") && Sender(mes_byte))
                {
                    // The text is logged and cleared only when both writes succeed; clearing fires
                    // TextChanged, which disables Send.
                    Add_Mes_to_Textbox1(textBox2.Text, s_name);

                    textBox2.Text = "";
                }
            }
        }

        /// <summary>
        /// 添加聊天记录到textbox1
        /// </summary>
        /// <param name="mes_">消息文本</param>
        /// <param name="name_">消息人（服务器）</param>
        private void Add_Mes_to_Textbox1(string mes_, string name_)
        {
            // Each entry is timestamped with the sender's name. The file write happens on the
            // calling thread, which for incoming messages is the receive thread.
            string addMes_temp = "[" + DateTime.Now.ToString() + " " + name_ + " 说]：\r\n" + mes_ + "\r\n\r\n";

            Txt_File_Writer_Add(addMes_temp, juedui_path() + s_name + "\\" + o_name + "\\" + "mes_save.txt");

            this.BeginInvoke(new MethodInvoker(delegate
            {
                this.textBox1.Text += addMes_temp;

                //滚动
                this.textBox1.SelectionStart = this.textBox1.Text.Length;
                this.textBox1.ScrollToCaret();


                // Notifies only when the window is deactivated or hidden; its two links return
                // action:show or action:hide to OnResponseSubmitted.
                if (frm_show_or_hide == 1 || !this.Visible)
                {
                    //窗口为后台运行或隐藏
                    //提示新消息
                    this.notification1.Text = "<html><body style='font-family:Tahoma;font-size:10pt;'><p><strong>" + name_ + "</strong></p><p>" + Jian_lue_mes(mes_) + "</p><p><a href='action:show'>查看</a><a href='action:hide'>忽略</a></p></body></html>";
                    this.notification1.Visible = true;
                }
            }));

        }

        /// <summary>
        /// 简略显示消息的消息体内容函数
        /// </summary>
        private string Jian_lue_mes(string mes_)
        {
            // Keeps the first 20 characters; a 25-character message becomes 20 characters plus
            // "...".
            if (mes_.Length > 20)
            {
                return mes_.Substring(0, 20) + "...";
            }
            else
            {
                return mes_;
            }
        }

        /// <summary>
        /// notification1控件的响应函数
        /// </summary>
        private void OnResponseSubmitted(object sender, Microsoft.WindowsCE.Forms.ResponseSubmittedEventArgs e)
        {
            this.BeginInvoke(new MethodInvoker(delegate
            {
                string response = e.Response;
                // Any response dismisses the notification; only action:show brings the window
                // back.
                this.notification1.Visible = false;

                if (response.StartsWith("action:"))
                {
                    // Strips the 7-character "action:" prefix.
                    string action = response.Substring(7);
                    if (action == "show")
                    {
                        this.Show();
                        this.Activate();
                    }
                }

            }));
        }

        /// <summary>
        /// 自创new_ReadLine()函数
        /// </summary>
        public string new_ReadLine()
        {

            // Body mode reads exactly the stored count plus 2 bytes, the CRLF ending the header
            // block followed by the body, then drops those first 2 characters. For a 5-byte body
            // it reads 7 bytes.
            if (msg_temp_2 > 0)
            {
                msg_temp_2 = msg_temp_2 + 2;
                MemoryStream buffer_temp = new MemoryStream();
                byte[] chunk = new byte[1024];
                int read_byte = 0;
                while (read_byte < msg_temp_2)
                {
                    // Never requests more than remains, so bytes after the body stay in the stream
                    // for the next line read.
                    int read_count = tcp_stream.Read(chunk, 0, Math.Min(chunk.Length, msg_temp_2 - read_byte));
                    if (read_count == 0)//服务器已断开连接
                    {
                        throw new EndOfStreamException();
                    }
                    buffer_temp.Write(chunk, 0, read_count);
                    read_byte += read_count;
                }

                string read_string = System.Text.Encoding.UTF8.GetString(buffer_temp.ToArray(), 0, read_byte);
                return read_string.Substring(2, read_string.Length - 2);
            }
            else
            {
                // Line mode reads one byte at a time up to '\n', so nothing past the line is
                // consumed. The bytes are decoded together, so multi-byte UTF-8 characters stay
                // whole.
                List<byte> list_byte = new List<byte>();
                byte[] bbuffer = new byte[1];
                while (true)
                {
                    int read_count = tcp_stream.Read(bbuffer, 0, 1);
                    if (read_count == 0)//服务器已断开连接
                    {
                        throw new EndOfStreamException();
                    }
                    list_byte.Add(bbuffer[0]);
                    if (bbuffer[0] == '\n')
                    {
                        break;
                    }
                }
                // Strips the trailing LF, then a CR if present, so both CRLF and bare LF endings
                // work.
                if (list_byte.Count > 0 && list_byte[list_byte.Count - 1] == '\n')
                {
                    list_byte.RemoveAt(list_byte.Count - 1);
                }
                if (list_byte.Count > 0 && list_byte[list_byte.Count - 1] == '\r')
                {
                    list_byte.RemoveAt(list_byte.Count - 1);
                }

                byte[] buffer_temp = list_byte.ToArray();
                string read_string = System.Text.Encoding.UTF8.GetString(buffer_temp, 0, buffer_temp.Length);
                return read_string;
            }

        }
       
        #endregion

        //添加到好友
        private void menuItem4_Click(object sender, EventArgs e)
        {
            //添加陌生关系
            if (zhuangtai_temp == 5)
            {
                // Hands the add to the main window.
                _parentForm.Add_friend_new(o_name);
            }
            else
            {
                MessageBox.Show("对方已被添加！");
            }
        }

        //退出
        private void menuItem3_Click(object sender, EventArgs e)
        {
            // Only hides the window; the connection and receive thread keep running.
            this.Hide();
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            Ji_Huo_Guan_Bi_Send_button();
        }
    }
}
