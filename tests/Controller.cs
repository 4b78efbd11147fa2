/*
 * Test harness that plays the light controller: it listens on loopback port 10000, accepts the
 * connection SandTableComm makes and exchanges raw 8-byte frames with it, while queuing every
 * LogMsg line for later matching. The assembly attribute runs tests one at a time, since every
 * instance binds the same port. Construct, then Connect, then use ReadFrame, Send and WaitLog in
 * any order; Dispose closes both sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvaRex
{
    /// <summary>
    /// 测试用灯光控制器：在 App.config 的 DoIp（127.0.0.1）端口 10000 上收发 8 字节帧，并收集 LogMsg
    /// </summary>
    internal sealed class Controller : IDisposable
    {
        public readonly SandTableComm Comm = new SandTableComm();
        private readonly BlockingCollection<string> _logs = new BlockingCollection<string>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 10000);
        private TcpClient _client;
        private NetworkStream _stream;

        public Controller()
        {
            // Hooked before InitFromConfig so lines logged during setup are queued too.
            Comm.LogMsg += _logs.Add;
            Comm.InitFromConfig();
            // ReuseAddress lets the next test bind port 10000 again right after the previous
            // listener stops.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }

        public void Connect()
        {
            // The listener is already started, so this connection waits in its backlog until it is
            // accepted below.
            Comm.Connect();
            var accept = _listener.AcceptTcpClientAsync();
            if (!accept.Wait(5000)) throw new TimeoutException("控制器未收到连接");
            _client = accept.Result;
            _stream = _client.GetStream();
            // Reads now fail after 5 s instead of hanging when an expected frame never comes.
            _stream.ReadTimeout = 5000;
        }

        public string ReadFrame()
        {
            var buf = new byte[8];
            for (int n = 0, r; n < 8; n += r)
                if ((r = _stream.Read(buf, n, 8 - n)) == 0) throw new InvalidOperationException("连接已断开");
            // Uppercase hex without dashes, matching the literals in the tests.
            return BitConverter.ToString(buf).Replace("-", "");
        }

        public void Send(string hex)
        {
            // hex must hold 16 hex digits; each pair becomes one byte of the frame.
            var buf = new byte[8];
            for (int i = 0; i < 8; i++)
                buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            _stream.Write(buf, 0, 8);
        }

        /// <summary>等待含 part 的日志，返回该条</summary>
        public string WaitLog(string part)
        {
            string msg;
            // Lines that do not match are dropped, and the 5 s limit restarts with each line
            // taken, so later calls only see newer logs.
            while (_logs.TryTake(out msg, 5000))
                if (msg.Contains(part)) return msg;
            throw new TimeoutException("未收到日志：" + part);
        }

        public void CloseLink() => _client.Close();

        public void Dispose()
        {
            // _client is null when Connect never ran or failed.
            _client?.Close();
            _listener.Stop();
        }
    }
}
