// Stand-in for an IP camera (a device, not on these machines). It serves the JPEG frames it is
// given, in turn, round and round, one every interval milliseconds, on 127.0.0.1 only:
// - HTTP port: a path ending in .jpg gets one frame, then the connection closes; any other path
//   gets an endless multipart/x-mixed-replace (MJPEG) response.
// - stream port: the frames as plain bytes back to back, no headers (a stream://host:port url).
// Usage: mono CameraStub.exe HTTP_PORT STREAM_PORT INTERVAL_MS FILE.jpg... (port 0: any free port)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CameraStub
{
    public class Camera : IDisposable
    {
        private readonly TcpListener m_http;
        private readonly TcpListener m_stream;
        private readonly int m_interval;
        private readonly byte[][] m_frames;
        private volatile bool m_running = true;

        public Camera(int httpPort, int streamPort, int interval, params byte[][] frames)
        {
            m_interval = interval;
            m_frames = frames;
            m_http = Listen(httpPort, ServeHttp);
            m_stream = Listen(streamPort, stream => Send(stream, int.MaxValue, frame => { }));
        }

        public int HttpPort { get { return ((IPEndPoint)m_http.LocalEndpoint).Port; } }
        public int StreamPort { get { return ((IPEndPoint)m_stream.LocalEndpoint).Port; } }

        public void Dispose()
        {
            m_running = false;
            m_http.Stop();
            m_stream.Stop();
        }

        private TcpListener Listen(int port, Action<NetworkStream> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (m_running)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try { serve(client.GetStream()); }
                            catch (IOException) { } // the client went away
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void ServeHttp(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string path = reader.ReadLine().Split(' ')[1];
            while (!string.IsNullOrEmpty(reader.ReadLine())) { } // request headers
            if (path.EndsWith(".jpg"))
            {
                Write(stream, "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: image/jpeg\r\n" +
                    "Content-Length: " + m_frames[0].Length + "\r\n\r\n");
                Send(stream, 1, frame => { });
                return;
            }
            Write(stream, "HTTP/1.1 200 OK\r\nConnection: close\r\n" +
                "Content-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n");
            Send(stream, int.MaxValue, frame => Write(stream, "\r\n--frame\r\nContent-Type: image/jpeg\r\n" +
                "Content-Length: " + frame.Length + "\r\n\r\n"));
        }

        // Sends count frames, each after its part header, one every interval.
        private void Send(Stream stream, int count, Action<byte[]> header)
        {
            for (int n = 0; m_running && n < count; n++)
            {
                byte[] frame = m_frames[n % m_frames.Length];
                header(frame);
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
                if (n + 1 < count)
                    Thread.Sleep(m_interval);
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static void Main(string[] args)
        {
            using (Camera camera = new Camera(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]),
                args.Skip(3).Select(File.ReadAllBytes).ToArray()))
            {
                Console.WriteLine("HTTP port {0}, stream port {1}", camera.HttpPort, camera.StreamPort);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
