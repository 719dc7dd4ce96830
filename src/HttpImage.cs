/*
 * Shows a picture that keeps updating from a network source, read either as an HTTP response or,
 * for URIs whose scheme is "stream", over a raw TCP connection to the URI's host and port. Setting
 * url starts or restarts a background worker that reads bytes into a growing buffer. The worker
 * cuts out each complete JPEG image between a 0xFF 0xD8 start marker and a 0xFF 0xD9 end marker,
 * then sends back a decoded bitmap or a status string through ReportProgress. The progress handler
 * puts bitmaps into the picture box and counts frames for the rate shown in the status strip.
 * Whenever a connection ends or fails, the worker pauses and reconnects, until a new url or the
 * destruction of the control's handle cancels it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace StarDotNet
{
    /// <summary>
    /// The Guid attribute fixes the class identifier used when the control is exposed through COM.
    /// </summary>
    [Guid("0FCE3532-079F-4F5D-9235-1260B1E4536C")]
    public class HttpImage : UserControl
    {
        #region Members
        /// <summary>
        /// Source address handed to the worker; its scheme decides between the TCP and HTTP reading
        /// paths.
        /// </summary>
        private string m_url;
        private int m_delay = 1000;
        /// <summary>
        /// Tracks whether the status strip is visible; the control starts with it shown.
        /// </summary>
        private bool m_status = true;
        #endregion

        #region Properties
        public string url
        {
            set
            {
                m_url = value;
                // Every assignment restarts the worker, even when the value is unchanged, which
                // also resets the frame count and rate.
                startThread();
            }
            get
            {
                return m_url;
            }
        }

        public int delay
        {
            set
            {
                m_delay = value;
            }
            get
            {
                return m_delay;
            }
        }

        public bool status
        {
            set
            {
                m_status = value;
                if (m_status)
                    statusStrip1.Show();
                else
                    statusStrip1.Hide();
            }
            get
            {
                return m_status;
            }
        }
        #endregion

        #region Construction
        public HttpImage()
        {
            InitializeComponent();
            // This is a process-wide setting for HttpWebRequest that raises how many connections
            // may be open to one host at once, so several of these controls can hold long-lived
            // streams from the same server.
            ServicePointManager.DefaultConnectionLimit = 16;

            // The handlers are attached once here; ProgressChanged and RunWorkerCompleted are
            // raised on the UI thread when the worker is started from it.
            backgroundWorker1.DoWork += new DoWorkEventHandler(backgroundWorker1_DoWork);
            backgroundWorker1.ProgressChanged +=new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
        }
        #endregion

        #region Control events
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Asks the worker loop to end at its next check of the cancellation flag, so it does
            // not keep reconnecting after the window is gone.
            backgroundWorker1.CancelAsync();
            base.OnHandleDestroyed(e);
        }
        #endregion
        #region Other methods

        private void startThread()
        {
            // Only one run can be active, so a busy worker is cancelled first.
            // Application.DoEvents keeps the UI thread pumping messages so the worker's pending
            // progress and completion callbacks can run during the wait. IsBusy clears only after
            // the worker next checks CancellationPending between reads or reconnects.
            if (backgroundWorker1.IsBusy)
            {
                toolStripStatusLabel1.Text = "Waiting.";
                backgroundWorker1.CancelAsync();
                do
                {
                    Application.DoEvents();
                } while (backgroundWorker1.IsBusy);
            }
            toolStripStatusLabel1.Text = "Started.";

            // Resets rate tracking so the fps shown covers only the new run.
            startTime = lastTime = DateTime.Now;
            frame = 0;
            backgroundWorker1.RunWorkerAsync(m_url);
        }
        #endregion

        #region background worker methods
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            string uri = e.Argument.ToString();
            // A malformed url makes the Uri constructor throw here, outside the retry loop, so the
            // run ends and RunWorkerCompleted shows Stopped.
            Uri parsedUri = new Uri(uri);
            bool isStream = parsedUri.Scheme == "stream";

            // Each pass opens one connection and reads until it closes or cancellation is
            // requested; the pause after each pass keeps a dead source from being hit with
            // constant reconnects.
            while (!bw.CancellationPending)
            {
                if (isStream)
                {
                    Socket s = null;
                    try
                    {
                        IPAddress serverIPAddr;
                        // A literal IP address is used directly; otherwise the first address from
                        // DNS is taken, and a failed or empty lookup throws into the catch below.
                        if (!IPAddress.TryParse(parsedUri.Host, out serverIPAddr))
                        {
                            IPAddress[] ipAddr = Dns.GetHostAddresses(parsedUri.Host);
                            serverIPAddr = ipAddr[0];
                        }
                        IPEndPoint ep = new IPEndPoint(serverIPAddr, parsedUri.Port);
                        s = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        bw.ReportProgress(0, "Connecting to " + ep.ToString() + ".");
                        s.Connect(ep);
                        bw.ReportProgress(0, "Connected to " + ep.ToString() + ".");

                        // Collects received bytes until a complete image is present; bytes after
                        // an image's end marker are carried into the next buffer.
                        MemoryStream frame = new MemoryStream();

                        int bytes = 0;
                        do
                        {
                            const int size = 2048;
                            byte[] data = new byte[size];
                            // Receive returns 0 when the peer closes the connection, which ends
                            // the read loop.
                            bytes = s.Receive(data, data.Length, SocketFlags.None);
                            frame.Write(data, 0, bytes);

                            int length = (int)frame.Length;
                            // GetBuffer exposes the backing array, which can be longer than the
                            // data written, so the scan is bounded by the captured length.
                            byte[] buffer = frame.GetBuffer();
                            // The scan finds an end marker, then searches from the start of the
                            // buffer for the first start marker before it. Example: with length
                            // 10, an end marker at i = 6 and a start marker at j = 1, i becomes 8.
                            // The image stream then covers bytes 1 to 7 (7 bytes), and bytes 8 and
                            // 9 are kept for the next frame.
                            for (int i = 2; i <= length - 2; i++)
                            {
                                if (buffer[i] == 0xFF && buffer[i + 1] == 0xD9)
                                {
                                    int j = 0;
                                    for (; j < i; j++)
                                    {
                                        if (buffer[j] == 0xFF && buffer[j + 1] == 0xD8)
                                            break;
                                    }
                                    i += 2;
                                    MemoryStream ms = new MemoryStream(buffer, j, i - j);
                                    // The decoded bitmap is disposed at the end of this statement,
                                    // so a clone goes to the UI thread, which then owns it.
                                    using (Bitmap bitmap = (Bitmap)Image.FromStream(ms))
                                        bw.ReportProgress(0, bitmap.Clone());
                                    // ToArray copies only the first length bytes, so the tail from
                                    // i onward can be written into a fresh buffer after the old
                                    // one is closed.
                                    byte[] overflow = frame.ToArray();
                                    try
                                    {
                                        frame.Close();
                                        frame = new MemoryStream();
                                        frame.Write(overflow, i, length - i);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        bw.ReportProgress(0, ex.ToString());
                                    }
                                    // Only the first complete image is handled per read; any
                                    // further complete image stays buffered until the next read
                                    // triggers another scan.
                                    break;
                                }
                            }
                        } while (!bw.CancellationPending && bytes > 0);
                        s.Close();
                        Thread.Sleep(2000); // Avoid thrashing
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure, including a decode error, drops the connection and its
                        // buffered bytes before the retry.
                        if (s != null)
                            s.Close();
                        bw.ReportProgress(0, ex.ToString());
                        Thread.Sleep(2000); // Avoid thrashing
                    }
                }
                else
                {
                    HttpWebResponse res = null;
                    try
                    {
                        bw.ReportProgress(0, "Connecting to " + uri + ".");

                        // The HTTP path scans the response body with the same marker logic as the
                        // TCP path.
                        HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(uri);
                        res = (HttpWebResponse)wr.GetResponse();
                        Stream stream = res.GetResponseStream();
                        MemoryStream frame = new MemoryStream();
                        bool eof = false;

                        while (!bw.CancellationPending && !eof)
                        {
                            const int size = 2048;
                            byte[] data = new byte[size];
                            int bytes = stream.Read(data, 0, data.Length);
                            // A zero-byte read means the response body has ended.
                            if (bytes == 0)
                            {
                                eof = true;
                                break;
                            }

                            frame.Write(data, 0, bytes);

                            int length = (int)frame.Length;
                            byte[] buffer = frame.GetBuffer();
                            for (int i = 2; i <= length - 2; i++)
                            {
                                if (buffer[i] == 0xFF && buffer[i + 1] == 0xD9)
                                {
                                    int j = 0;
                                    for (; j < i; j++)
                                    {
                                        if (buffer[j] == 0xFF && buffer[j + 1] == 0xD8)
                                            break;
                                    }
                                    i += 2;
                                    MemoryStream ms = new MemoryStream(buffer, j, i - j);
                                    using (Bitmap bitmap = (Bitmap)Image.FromStream(ms))
                                        bw.ReportProgress(0, bitmap.Clone());
                                    byte[] overflow = frame.ToArray();
                                    try
                                    {
                                        frame.Close();
                                        frame = new MemoryStream();
                                        frame.Write(overflow, i, length - i);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        bw.ReportProgress(0, ex.ToString());
                                    }
                                    break;
                                }
                            }

                        }
                        stream.Close();
                        res.Close();
                        // When the loop ended through cancellation, the worker exits at once,
                        // without the status message or the pause.
                        if (!bw.CancellationPending)
                        {
                            bw.ReportProgress(0, "Connection closed.");
                            Thread.Sleep(2000); // Avoid thrashing
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Failed HTTP attempts wait five seconds before retrying, longer than the
                        // two-second pause after a normal close.
                        if (res != null)
                            res.Close();
                        bw.ReportProgress(0, ex.ToString());
                        Thread.Sleep(5000); // Avoid thrashing
                    }
                }
            }
        }

        /// <summary>
        /// Called once per displayed bitmap. The rate is total frames over the time since the run
        /// started, so it averages the whole run rather than recent frames. Example: 30 frames
        /// after 2000 ms gives 30 * 1000 / 2000 = 15.0 fps.
        /// </summary>
        private void updateStatus()
        {
            lastTime = DateTime.Now;
            TimeSpan duration = lastTime - startTime;
            frame++;
            toolStripStatusLabel1.Text = string.Format("Frame {0}; {1:N1} fps", frame, (frame * 1000d) / duration.TotalMilliseconds);
        }

        private DateTime startTime;
        private DateTime lastTime;
        /// <summary>
        /// Frames shown since the last start; startThread resets it.
        /// </summary>
        private ulong frame;
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Progress messages carry either a Bitmap to display or a string for the status
                // label; other types are ignored, and any exception while handling one is
                // swallowed.
                if (e.UserState.GetType().Equals(typeof(System.Drawing.Bitmap)))
                {
                    // The previous image is disposed only after the picture box holds the new one,
                    // so a displayed image is not disposed.
                    Image previous = pictureBox1.Image;
                    pictureBox1.Image = (System.Drawing.Bitmap)e.UserState;
                    if (previous != null)
                        previous.Dispose();
                    pictureBox1.Refresh();
                    updateStatus();
                }
                else if (e.UserState.GetType().Equals(typeof(string)))
                {
                    toolStripStatusLabel1.Text = (string)e.UserState;
                }
            }
            catch { }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after the worker exits, whether through cancellation or an exception escaping
            // DoWork.
            toolStripStatusLabel1.Text = "Stopped.";
        }
        #endregion

        private System.ComponentModel.IContainer components;

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 128);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(150, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(42, 17);
            this.toolStripStatusLabel1.Text = "Ready.";
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(150, 128);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // HttpImage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "HttpImage";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private PictureBox pictureBox1;
        /// <summary>
        /// Created with progress reporting and cancellation enabled, which the ReportProgress and
        /// CancelAsync calls depend on.
        /// </summary>
        private BackgroundWorker backgroundWorker1;
    }
}
