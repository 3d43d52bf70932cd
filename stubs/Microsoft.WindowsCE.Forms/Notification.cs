// Stand-in for the pocket device's own Microsoft.WindowsCE.Forms library, which no registry serves:
// only the members the chat window calls. A visible Notification is a small window titled with
// Caption, showing Text without its tags and a button for each <a href='action:X'>label</a> link;
// a click raises ResponseSubmitted with Response "action:X".
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);

    public class ResponseSubmittedEventArgs : EventArgs
    {
        private string response;

        public ResponseSubmittedEventArgs(string response)
        {
            this.response = response;
        }

        public string Response
        {
            get { return response; }
        }
    }

    public class Notification : Component
    {
        private Form window;

        public string Caption = "";
        public string Text = "";
        public Icon Icon;
        public int InitialDuration;

        public event ResponseSubmittedEventHandler ResponseSubmitted;

        public bool Visible
        {
            get { return window != null; }
            set
            {
                if (window != null)
                {
                    window.Close();
                    window = null;
                }
                if (value)
                {
                    Show();
                }
            }
        }

        private void Show()
        {
            window = new Form();
            window.Text = Caption;
            window.ClientSize = new Size(240, 80);
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Fill;
            Label label = new Label();
            label.AutoSize = true;
            label.Text = Regex.Replace(Text, "<[^>]+>", " ").Trim();
            panel.Controls.Add(label);
            panel.SetFlowBreak(label, true);
            foreach (Match link in Regex.Matches(Text, "<a href='([^']*)'>([^<]*)</a>"))
            {
                Button button = new Button();
                button.Text = link.Groups[2].Value;
                string response = link.Groups[1].Value;
                button.Click += delegate
                {
                    if (ResponseSubmitted != null)
                    {
                        ResponseSubmitted(this, new ResponseSubmittedEventArgs(response));
                    }
                };
                panel.Controls.Add(button);
            }
            window.Controls.Add(panel);
            window.Show();
        }
    }
}
