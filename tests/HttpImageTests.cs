using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CameraStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarDotNet.Tests
{
    // Drives a real HttpImage on a shown form, fed by the camera stand-in on free loopback ports.
    public class HttpImageTests : IDisposable
    {
        private readonly Form m_form = new Form();
        private readonly HttpImage m_image = new HttpImage { Dock = DockStyle.Fill };
        /// <summary>
        /// Each camera serves its one solid-colour frame over and over, one every 50 ms.
        /// </summary>
        private readonly Camera m_red = new Camera(0, 0, 50, Jpeg(Color.Red));
        private readonly Camera m_blue = new Camera(0, 0, 50, Jpeg(Color.Blue));
        private readonly List<string> m_statuses = new List<string>();

        public HttpImageTests()
        {
            m_form.Controls.Add(m_image);
            // Every change of the first status item is recorded, because WaitFor polls only every
            // 10 ms and could miss a status that is soon replaced.
            Strip.Items[0].TextChanged += (sender, e) => m_statuses.Add(Status);
            m_form.Show();
        }

        public void Dispose()
        {
            m_form.Dispose();
            m_red.Dispose();
            m_blue.Dispose();
        }

        private StatusStrip Strip { get { return m_image.Controls.OfType<StatusStrip>().Single(); } }
        private string Status { get { return Strip.Items[0].Text; } }

        private static byte[] Jpeg(Color colour)
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(colour);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        private Bitmap Picture { get { return m_image.Controls.OfType<PictureBox>().Single().Image as Bitmap; } }

        private bool Shows(Color colour)
        {
            Bitmap picture = Picture;
            if (picture == null)
                return false;
            // JPEG is lossy, so each channel only has to be within 40 of the expected value: pure
            // red (255,0,0) shown as (250,12,4) still counts.
            Color shown = picture.GetPixel(picture.Width / 2, picture.Height / 2);
            return Math.Abs(shown.R - colour.R) < 40 && Math.Abs(shown.G - colour.G) < 40 && Math.Abs(shown.B - colour.B) < 40;
        }

        private void WaitFor(Func<bool> condition, string what)
        {
            // After 20 seconds the assert fails, and its message includes the status shown at that
            // moment.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what + "; status: " + Status);
                // DoEvents runs what the worker posted to this thread, so Picture and Status can
                // change between checks.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // The control's worker reports to the context current where url is set: this thread's forms context.
        private void Play(string url)
        {
            // Statuses from an earlier feed are dropped, so checks see only those of this url.
            m_statuses.Clear();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            m_image.url = url;
        }

        private void WaitForFrames(Color colour)
        {
            // Status must read like "Frame 3; 19.8 fps": the word Frame, digits, a semicolon, then
            // text ending in fps.
            WaitFor(() => Shows(colour) && Regex.IsMatch(Status, @"^Frame \d+; .+ fps$"), colour.Name + " frames");
        }

        [Fact]
        public void HttpMjpegShowsFrames()
        {
            Play("http://127.0.0.1:" + m_red.HttpPort + "/video");
            WaitForFrames(Color.Red);
            Bitmap first = Picture;
            WaitFor(() => Picture != first, "the next frame");
            Assert.Throws<ArgumentException>(() => first.Width); // the frame it replaced is released
        }

        [Fact]
        public void StreamShowsFrames()
        {
            Play("stream://127.0.0.1:" + m_red.StreamPort);
            WaitForFrames(Color.Red);
        }

        [Fact]
        public void ErrorsAreShownAndRetried()
        {
            // Starting on port 0 and stopping again leaves a port nothing listens on, so the first
            // connect fails; a camera then takes that port, and blue frames show only if the
            // control retries.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Play("stream://127.0.0.1:" + port);
            WaitFor(() => Status.Contains("SocketException"), "the connection error");
            using (new Camera(0, port, 50, Jpeg(Color.Blue)))
                WaitForFrames(Color.Blue);

            Play("http://127.0.0.1:" + m_red.HttpPort + "/snapshot.jpg");
            // A .jpg path gets one frame and then the connection closes, so the snapshot is shown
            // before the status says the connection closed.
            WaitFor(() => Shows(Color.Red) && Status == "Connection closed.", "the snapshot, then the end of the response");
            // This relies on m_statuses, since the status for the second snapshot may already be
            // replaced when polled.
            WaitFor(() => m_statuses.Any(status => status.StartsWith("Frame 2;")), "the snapshot after connecting again");

            // A frame that won't decode shows the error, and the response is closed, not left open.
            TcpListener camera = new TcpListener(IPAddress.Loopback, 0);
            camera.Start();
            Play("http://127.0.0.1:" + ((IPEndPoint)camera.LocalEndpoint).Port + "/video");
            using (TcpClient client = camera.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                // Code page 28591 maps each character up to \xFF to the byte of the same value.
                // The part has no headers, and its few bytes don't decode as an image.
                byte[] reply = System.Text.Encoding.GetEncoding(28591).GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n" +
                    "Content-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n--frame\r\n\r\n\xFF\xD8\0\xFF\xD9");
                stream.Write(reply, 0, reply.Length);
                WaitFor(() => Status.Contains("Exception"), "the decode error");
                // Reading up to end of stream succeeds only once the control closes its side; if
                // it stays open, the 5-second timeout raises an IOException rather than hanging.
                stream.ReadTimeout = 5000;
                while (stream.Read(reply, 0, reply.Length) > 0) { } // the request, then the close
            }
            camera.Stop();
        }

        [Fact]
        public void SettingUrlAgainSwitchesFeeds()
        {
            Play("http://127.0.0.1:" + m_red.HttpPort + "/video");
            WaitForFrames(Color.Red);
            Play("stream://127.0.0.1:" + m_blue.StreamPort);
            WaitForFrames(Color.Blue);
        }

        [Fact]
        public void StatusHidesAndShowsTheStatusStrip()
        {
            m_image.status = false;
            Assert.False(Strip.Visible);
            m_image.status = true;
            Assert.True(Strip.Visible);
        }
    }
}
