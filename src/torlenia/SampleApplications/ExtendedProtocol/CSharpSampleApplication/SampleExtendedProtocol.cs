/*
 * A Windows Forms window that takes a remote IP address and port, builds one of three requests,
 * sends it over TCP, and shows a status line plus any reply body. Each button handler checks its
 * inputs and picks a fixed message type byte (86, 80 or 48) and a body. It then calls the static
 * SendMessage, which frames the bytes, connects, sends, makes one receive with a 3000 ms timeout
 * and decodes the reply. Each click opens its own socket, and the handler blocks the UI thread
 * until SendMessage returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace SampleExtendedProtocolApplication
{
    // Form
    public class SampleExtendedProtocolForm : System.Windows.Forms.Form
    {
        // Form Designer-generated items -------------------
        private System.Windows.Forms.GroupBox RemoteGroupBox;
        /// <summary>
        /// Parsed as a ushort by every handler before any network work; the designer default is
        /// "5001".
        /// </summary>
        private System.Windows.Forms.TextBox RemotePortNumberTextBox;
        /// <summary>
        /// Handed unchanged to IPAddress.Parse, so text that is not an IP address makes SendMessage
        /// return the exception text as the status.
        /// </summary>
        private System.Windows.Forms.TextBox RemoteIPAddressTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button COMTestButton;
        private System.Windows.Forms.TextBox StatusMessageTextBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox ReplyMessageTextBox;
        private System.Windows.Forms.GroupBox OnTimeGroupBox;
        private System.Windows.Forms.TextBox OnTimeTextBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button SendOnTimeButton;
        private System.Windows.Forms.GroupBox MessagesGroupBox;
        private System.Windows.Forms.TextBox MessageTextBox4;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox MessageTextBox3;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox MessageTextBox2;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox MessageTextBox1;
        private System.Windows.Forms.Label label7;
        /// <summary>
        /// Limited to 20 characters by the designer and sent as the first tab-separated field of
        /// the type 48 body.
        /// </summary>
        private System.Windows.Forms.TextBox MessageFileNameTextBox;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button SendMessagesButton;
        private System.Windows.Forms.Label label11;
        private System.ComponentModel.IContainer components = null;
        // --------------------------------------------------

        //  Constructor
        public SampleExtendedProtocolForm()
        {
            // Required for Windows Form Designer support
            InitializeComponent();
        }

        // Event handlers
        private void COMTestButton_Click(object sender, EventArgs e)
        {
            // clear the reply message text box and show a status
            StatusMessageTextBox.Text = "Sending...";
            // The repaint is forced now because the handler blocks in SendMessage, so "Sending..."
            // would otherwise not be drawn before the call finishes.
            StatusMessageTextBox.Refresh();
            ReplyMessageTextBox.Text = "";
            ReplyMessageTextBox.Refresh();

            // check for COM loop back test
            string reply_text = "";

            // check the port number
            ushort remote_port;
            // TryParse rejects non-digits and values outside 0..65535, so "70000" fails and the
            // handler returns with the reply box already cleared.
            if (!ushort.TryParse(RemotePortNumberTextBox.Text, out remote_port))
            {
                StatusMessageTextBox.Text = "Invalid port number.";
                return;
            }

            // try sending a message
            string result = ExtendedProtocolSynchronousClientSocket.SendMessage(
                RemoteIPAddressTextBox.Text, remote_port, 86, "", out reply_text);

            // show the result
            StatusMessageTextBox.Text = result;
            // reply_text is filled only when the reply was a well-formed acknowledgement. The
            // empty-body type 86 request sent above is framed as 1, 86, 2, 3, '0', '8', '6', 13,
            // because its checksum is just the type value 86.
            ReplyMessageTextBox.Text = reply_text;
        }

        private void SendOnTimeButton_Click(object sender, EventArgs e)
        {
            // clear the reply message text box and show a status
            StatusMessageTextBox.Text = "Sending...";
            StatusMessageTextBox.Refresh();
            ReplyMessageTextBox.Text = "";
            ReplyMessageTextBox.Refresh();

            // generate text to send
            ushort on_time;
            // The on time is checked before the port, so when both are bad only "Invalid on time."
            // is shown.
            if (!ushort.TryParse(OnTimeTextBox.Text, out on_time))
            {
                StatusMessageTextBox.Text = "Invalid on time.";
                return;
            }
            string on_time_text = on_time.ToString();
            // Formatting the parsed value normalizes the input, so "007" or " 6 " becomes "6", and
            // the body becomes "MKR", a tab, then "O1=6".
            string message_text = "MKR\tO1=" + on_time_text;

            // check the port number
            ushort remote_port;
            if (!ushort.TryParse(RemotePortNumberTextBox.Text, out remote_port))
            {
                StatusMessageTextBox.Text = "Invalid port number.";
                return;
            }

            // try sending a message
            string reply_text = "";
            // Type 80 carries the on-time body built above.
            string result = ExtendedProtocolSynchronousClientSocket.SendMessage(
                RemoteIPAddressTextBox.Text, remote_port, 80, message_text, out reply_text);

            // show the result
            StatusMessageTextBox.Text = result;
            ReplyMessageTextBox.Text = reply_text;
        }

        private void SendMessagesButton_Click(object sender, EventArgs e)
        {
            // clear the reply message text box and show a status
            StatusMessageTextBox.Text = "Sending...";
            StatusMessageTextBox.Refresh();
            ReplyMessageTextBox.Text = "";
            ReplyMessageTextBox.Refresh();

            // generate the text to send
            string message_text = MessageFileNameTextBox.Text + "\t" +
                                  MessageTextBox1.Text + "\t" +
                                  MessageTextBox2.Text + "\t" +
                                  MessageTextBox3.Text + "\t" +
                                  MessageTextBox4.Text;

            // check the port number
            ushort remote_port;
            // The body joins the file name and four lines with tabs and no escaping, so an empty
            // box still adds its tab (all empty gives four tabs). A tab typed into a box adds an
            // extra field, and non-ASCII characters become '?' under the ASCII encoding in
            // SendMessage.
            if (!ushort.TryParse(RemotePortNumberTextBox.Text, out remote_port))
            {
                StatusMessageTextBox.Text = "Invalid port number.";
                return;
            }

            // try sending a message
            string reply_text = "";
            // Type 48 carries the five-field body.
            string result = ExtendedProtocolSynchronousClientSocket.SendMessage(
                RemoteIPAddressTextBox.Text, remote_port, 48, message_text, out reply_text);

            // show the result
            StatusMessageTextBox.Text = result;
            ReplyMessageTextBox.Text = reply_text;
        }

        // Standard clean-up to free any resources being used.
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        // Required method for Designer support - do not modify the contents of this method with the code editor.
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SampleExtendedProtocolForm));
            this.RemoteGroupBox = new System.Windows.Forms.GroupBox();
            this.RemotePortNumberTextBox = new System.Windows.Forms.TextBox();
            this.RemoteIPAddressTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.COMTestButton = new System.Windows.Forms.Button();
            this.StatusMessageTextBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.ReplyMessageTextBox = new System.Windows.Forms.TextBox();
            this.OnTimeGroupBox = new System.Windows.Forms.GroupBox();
            this.OnTimeTextBox = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.SendOnTimeButton = new System.Windows.Forms.Button();
            this.MessagesGroupBox = new System.Windows.Forms.GroupBox();
            this.MessageTextBox4 = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.MessageTextBox3 = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.MessageTextBox2 = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.MessageTextBox1 = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.MessageFileNameTextBox = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.SendMessagesButton = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.RemoteGroupBox.SuspendLayout();
            this.OnTimeGroupBox.SuspendLayout();
            this.MessagesGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // RemoteGroupBox
            this.RemoteGroupBox.Controls.Add(this.label11);
            this.RemoteGroupBox.Controls.Add(this.RemotePortNumberTextBox);
            this.RemoteGroupBox.Controls.Add(this.RemoteIPAddressTextBox);
            this.RemoteGroupBox.Controls.Add(this.label2);
            this.RemoteGroupBox.Controls.Add(this.label1);
            this.RemoteGroupBox.Location = new System.Drawing.Point(32, 24);
            this.RemoteGroupBox.Name = "RemoteGroupBox";
            this.RemoteGroupBox.Size = new System.Drawing.Size(240, 180);
            this.RemoteGroupBox.TabIndex = 0;
            this.RemoteGroupBox.TabStop = false;
            this.RemoteGroupBox.Text = "Remote Marker Address";
            // 
            // RemotePortNumberTextBox
            this.RemotePortNumberTextBox.Location = new System.Drawing.Point(103, 72);
            this.RemotePortNumberTextBox.Name = "RemotePortNumberTextBox";
            this.RemotePortNumberTextBox.Size = new System.Drawing.Size(67, 20);
            this.RemotePortNumberTextBox.TabIndex = 3;
            this.RemotePortNumberTextBox.Text = "5001";
            // 
            // RemoteIPAddressTextBox
            this.RemoteIPAddressTextBox.Location = new System.Drawing.Point(103, 32);
            this.RemoteIPAddressTextBox.Name = "RemoteIPAddressTextBox";
            this.RemoteIPAddressTextBox.Size = new System.Drawing.Size(112, 20);
            this.RemoteIPAddressTextBox.TabIndex = 2;
            this.RemoteIPAddressTextBox.Text = "192.168.1.3";
            // 
            // label2
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(22, 75);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(61, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Host Port #";
            // 
            // label1
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "IP Address";
            // 
            // COMTestButton
            this.COMTestButton.Location = new System.Drawing.Point(76, 226);
            this.COMTestButton.Name = "COMTestButton";
            this.COMTestButton.Size = new System.Drawing.Size(155, 23);
            this.COMTestButton.TabIndex = 1;
            this.COMTestButton.Text = "COM Test";
            this.COMTestButton.UseVisualStyleBackColor = true;
            this.COMTestButton.Click += new System.EventHandler(this.COMTestButton_Click);
            // 
            // StatusMessageTextBox
            this.StatusMessageTextBox.Location = new System.Drawing.Point(110, 288);
            this.StatusMessageTextBox.Name = "StatusMessageTextBox";
            this.StatusMessageTextBox.Size = new System.Drawing.Size(786, 20);
            this.StatusMessageTextBox.TabIndex = 2;
            // 
            // label3
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(36, 291);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(64, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "COM Status";
            // 
            // label4
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 329);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(80, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Reply Message";
            // 
            // ReplyMessageTextBox
            this.ReplyMessageTextBox.Location = new System.Drawing.Point(110, 324);
            this.ReplyMessageTextBox.Multiline = true;
            this.ReplyMessageTextBox.Name = "ReplyMessageTextBox";
            this.ReplyMessageTextBox.Size = new System.Drawing.Size(786, 86);
            this.ReplyMessageTextBox.TabIndex = 5;
            // 
            // OnTimeGroupBox
            this.OnTimeGroupBox.Controls.Add(this.OnTimeTextBox);
            this.OnTimeGroupBox.Controls.Add(this.label5);
            this.OnTimeGroupBox.Location = new System.Drawing.Point(291, 29);
            this.OnTimeGroupBox.Name = "OnTimeGroupBox";
            this.OnTimeGroupBox.Size = new System.Drawing.Size(197, 175);
            this.OnTimeGroupBox.TabIndex = 6;
            this.OnTimeGroupBox.TabStop = false;
            this.OnTimeGroupBox.Text = "On Time Marker Setting";
            // 
            // OnTimeTextBox
            this.OnTimeTextBox.Location = new System.Drawing.Point(122, 27);
            this.OnTimeTextBox.Name = "OnTimeTextBox";
            this.OnTimeTextBox.Size = new System.Drawing.Size(50, 20);
            this.OnTimeTextBox.TabIndex = 1;
            this.OnTimeTextBox.Text = "6";
            // 
            // label5
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(29, 30);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(71, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "On Time (mS)";
            // 
            // SendOnTimeButton
            this.SendOnTimeButton.Location = new System.Drawing.Point(318, 226);
            this.SendOnTimeButton.Name = "SendOnTimeButton";
            this.SendOnTimeButton.Size = new System.Drawing.Size(145, 23);
            this.SendOnTimeButton.TabIndex = 7;
            this.SendOnTimeButton.Text = "Send On Time";
            this.SendOnTimeButton.UseVisualStyleBackColor = true;
            this.SendOnTimeButton.Click += new System.EventHandler(this.SendOnTimeButton_Click);
            // 
            // MessagesGroupBox
            this.MessagesGroupBox.Controls.Add(this.MessageTextBox4);
            this.MessagesGroupBox.Controls.Add(this.label10);
            this.MessagesGroupBox.Controls.Add(this.MessageTextBox3);
            this.MessagesGroupBox.Controls.Add(this.label9);
            this.MessagesGroupBox.Controls.Add(this.MessageTextBox2);
            this.MessagesGroupBox.Controls.Add(this.label8);
            this.MessagesGroupBox.Controls.Add(this.MessageTextBox1);
            this.MessagesGroupBox.Controls.Add(this.label7);
            this.MessagesGroupBox.Controls.Add(this.MessageFileNameTextBox);
            this.MessagesGroupBox.Controls.Add(this.label6);
            this.MessagesGroupBox.Location = new System.Drawing.Point(509, 29);
            this.MessagesGroupBox.Name = "MessagesGroupBox";
            this.MessagesGroupBox.Size = new System.Drawing.Size(410, 175);
            this.MessagesGroupBox.TabIndex = 8;
            this.MessagesGroupBox.TabStop = false;
            this.MessagesGroupBox.Text = "Print Messages";
            // 
            // MessageTextBox4
            this.MessageTextBox4.Location = new System.Drawing.Point(80, 134);
            this.MessageTextBox4.Name = "MessageTextBox4";
            this.MessageTextBox4.Size = new System.Drawing.Size(307, 20);
            this.MessageTextBox4.TabIndex = 9;
            this.MessageTextBox4.Text = "Message Line 4";
            // 
            // label11
            this.label11.Location = new System.Drawing.Point(25, 114);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(190, 45);
            this.label11.TabIndex = 4;
            this.label11.Text = "Note that these must match the Network Settings in the remote marker.";
            // 
            // label10
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(38, 137);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(36, 13);
            this.label10.TabIndex = 8;
            this.label10.Text = "Line 4";
            // 
            // MessageTextBox3
            this.MessageTextBox3.Location = new System.Drawing.Point(80, 108);
            this.MessageTextBox3.Name = "MessageTextBox3";
            this.MessageTextBox3.Size = new System.Drawing.Size(307, 20);
            this.MessageTextBox3.TabIndex = 7;
            this.MessageTextBox3.Text = "Message Line 3";
            // 
            // label9
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(38, 111);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(36, 13);
            this.label9.TabIndex = 6;
            this.label9.Text = "Line 3";
            // 
            // MessageTextBox2
            this.MessageTextBox2.Location = new System.Drawing.Point(80, 82);
            this.MessageTextBox2.Name = "MessageTextBox2";
            this.MessageTextBox2.Size = new System.Drawing.Size(307, 20);
            this.MessageTextBox2.TabIndex = 5;
            this.MessageTextBox2.Text = "Message Line 2";
            // 
            // label8
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(38, 85);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(36, 13);
            this.label8.TabIndex = 4;
            this.label8.Text = "Line 2";
            // 
            // MessageTextBox1
            this.MessageTextBox1.Location = new System.Drawing.Point(80, 56);
            this.MessageTextBox1.Name = "MessageTextBox1";
            this.MessageTextBox1.Size = new System.Drawing.Size(307, 20);
            this.MessageTextBox1.TabIndex = 3;
            this.MessageTextBox1.Text = "Message Line 1";
            // 
            // label7
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(38, 59);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(36, 13);
            this.label7.TabIndex = 2;
            this.label7.Text = "Line 1";
            // 
            // MessageFileNameTextBox
            this.MessageFileNameTextBox.Location = new System.Drawing.Point(80, 27);
            this.MessageFileNameTextBox.MaxLength = 20;
            this.MessageFileNameTextBox.Name = "MessageFileNameTextBox";
            this.MessageFileNameTextBox.Size = new System.Drawing.Size(131, 20);
            this.MessageFileNameTextBox.TabIndex = 1;
            // 
            // label6
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(20, 30);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(54, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "File Name";
            // 
            // SendMessagesButton
            this.SendMessagesButton.Location = new System.Drawing.Point(627, 226);
            this.SendMessagesButton.Name = "SendMessagesButton";
            this.SendMessagesButton.Size = new System.Drawing.Size(158, 23);
            this.SendMessagesButton.TabIndex = 9;
            this.SendMessagesButton.Text = "Send Messages";
            this.SendMessagesButton.UseVisualStyleBackColor = true;
            this.SendMessagesButton.Click += new System.EventHandler(this.SendMessagesButton_Click);
            // 
            // SampleExtendedProtocolForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(931, 424);
            this.Controls.Add(this.SendMessagesButton);
            this.Controls.Add(this.MessagesGroupBox);
            this.Controls.Add(this.SendOnTimeButton);
            this.Controls.Add(this.OnTimeGroupBox);
            this.Controls.Add(this.ReplyMessageTextBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.StatusMessageTextBox);
            this.Controls.Add(this.COMTestButton);
            this.Controls.Add(this.RemoteGroupBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SampleExtendedProtocolForm";
            this.Text = "Sample Extended Protocol";
            this.RemoteGroupBox.ResumeLayout(false);
            this.RemoteGroupBox.PerformLayout();
            this.OnTimeGroupBox.ResumeLayout(false);
            this.OnTimeGroupBox.PerformLayout();
            this.MessagesGroupBox.ResumeLayout(false);
            this.MessagesGroupBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

    // Helper class for synchronous client-side socket
    class ExtendedProtocolSynchronousClientSocket
    {
        // The function that connects, sends, and receives messages
        public static string SendMessage(string remote_ip_address, ushort remote_port, byte msg_type, string msg_text, out string reply_text)
        {
            // This default is returned unless a reply check or an exception replaces it, so an
            // acknowledgement with an empty body still reports "COM OK".
            string return_message = "COM OK";
            reply_text = "";

            // The outer try catches failures from IPAddress.Parse and socket creation and returns
            // the bare exception text with no prefix.
            try
            {
                // Get the remote IP endpoint
                IPAddress ipAddress = IPAddress.Parse(remote_ip_address);
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, remote_port);

                // Create a TCP/IP socket.  
                Socket sender = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    // Encode the message into STX + type + <msg> + ETX + checksum + CR

                    // Build the complete message packet into a list
                    byte[] msg_chars = Encoding.ASCII.GetBytes(msg_text); // the message body
                    // The frame is built as 1, type, 2, body, 3, three checksum digits, 13.
                    var msg_list = new List<byte>();                      // use a List as this makes it easier to add and count
                    msg_list.Add(1);                                      // add the STX
                    msg_list.Add(msg_type);                               // add the message type
                    msg_list.Add(2);                                      // add the end of header character
                    for (int i = 0; i < msg_chars.Length; i++)            // add the message body
                    {
                        msg_list.Add(msg_chars[i]);
                    }
                    // The checksum starts from the type byte and adds each body byte in byte
                    // arithmetic, so the sum wraps modulo 256. For type 80 and body "MKR\tO1=6",
                    // 80 + 486 = 566, which wraps to 54.
                    byte checksum = msg_list[1];                          // compute the checksum
                    // This loop runs before the ETX is appended, so the STX, the header end byte
                    // and the ETX are all left out of the sum.
                    for (int i = 3; i < msg_list.Count(); i++)            // note that we start at index 3 to skip the STX, type, and EOH
                    {
                        checksum += msg_list[i];
                    }
                    msg_list.Add(3);                                      // add the ETX
                    // The checksum is sent as three ASCII decimal digits (hundreds, tens, units)
                    // of a value from 0 to 255, so 54 becomes '0', '5', '4'.
                    msg_list.Add((byte)(checksum / 100 + 48));  // add the checksum
                    checksum %= 100;
                    msg_list.Add((byte)(checksum / 10 + 48));
                    checksum %= 10;
                    msg_list.Add((byte)(checksum + 48));

                    msg_list.Add(13);                                     // add the <CR>

                    // Send the data
                    sender.Connect(remoteEP);
                    // The whole frame is passed to one Send call right after the connect.
                    sender.Send(msg_list.ToArray());

                    // Receive the response from the remote device
                    sender.ReceiveTimeout = 3000;
                    byte[] bytes = new byte[1024];
                    // One Receive reads at most 1024 bytes, and only those bytes are examined. A
                    // timeout after 3000 ms raises a SocketException, which is handled below.
                    int bytesRec = sender.Receive(bytes);

                    // Display the result according to the reply received
                    if (bytesRec >= 6)
                    {
                        // An acknowledgement starts with 1, the same type byte, 6 and 2. Its body
                        // follows until a byte 3.
                        if ((bytes[0] == 1) && (bytes[1] == msg_type) && (bytes[2] == 6) && (bytes[3] == 2))
                        {
                            int reply_index = 4;
                            // Bytes are copied as characters from index 4 until the ETX or the end
                            // of the received data. The checksum digits after the ETX are not
                            // verified.
                            while ((reply_index < bytesRec) && (bytes[reply_index] != 3))
                            {
                                reply_text = reply_text + (char)bytes[reply_index];
                                reply_index++;
                            }
                        }
                        else if (bytes[2] == 21)
                        {
                            // A 21 at index 2 is reported as a NAK whatever bytes 0 and 1 hold.
                            // This check runs before the type check, so a NAK with a wrong type
                            // still reports a NAK.
                            return_message = "NAK received.";
                        }
                        else if (bytes[1] != msg_type)
                        {
                            return_message = "Reply message type mismatch.";
                        }
                        else
                        {
                            return_message = "Invalid reply message format.";
                        }
                    }
                    else
                    {
                        // This branch also covers a zero-byte receive when the peer closes without
                        // replying.
                        return_message = "Invalid number of characters in the reply message.";
                    }

                    // Release the socket.  
                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();

                }
                catch (ArgumentNullException ane)
                {
                    return_message = "Argument Null Exception: " + ane.ToString();
                }
                catch (SocketException se)
                {
                    // Refused connections and receive timeouts end up here, with the full
                    // exception text appended.
                    return_message = "Socket Exception: " + se.ToString();
                }
                catch (Exception e)
                {
                    return_message = "Unexpected Exception: " + e.ToString();
                }
            }
            catch (Exception e)
            {
                // Only errors from parsing the address or creating the socket reach this handler.
                return_message = e.ToString();
            }

            // The result is either "COM OK" or a description of the failure; callers show it as
            // is.
            return return_message;
        }

    }

}
