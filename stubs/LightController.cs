// 替身（stand-in）：代替沙盘灯光控制器这台设备，只用于手动运行。
// 在 127.0.0.1:10000 上接受 SandTableComm 的连接，打印收到的每个 8 字节帧；
// 把标准输入中的每行 16 位十六进制（如 3702120000000700）作为一帧发给库，代表其它终端、平板和 IO 输入。
// 它不含库的逻辑，也不自行应答；标准输入结束时退出。
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelvaRex
{
    internal static class LightController
    {
        private static NetworkStream _stream;

        private static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            var listener = new TcpListener(IPAddress.Loopback, 10000);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("控制器替身监听 127.0.0.1:10000");
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.Length != 16 || _stream == null)
                {
                    Console.WriteLine(_stream == null ? "未连接，未发出：" + line : "需要 16 位十六进制：" + line);
                    continue;
                }
                try
                {
                    var frame = new byte[8];
                    for (int i = 0; i < 8; i++)
                        frame[i] = Convert.ToByte(line.Substring(i * 2, 2), 16);
                    _stream.Write(frame, 0, 8);
                    Console.WriteLine("发出：" + BitConverter.ToString(frame));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"未发出 {line}：{ex.Message}");
                }
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Console.WriteLine("已连接：" + client.Client.RemoteEndPoint);
                _stream = client.GetStream();
                var buf = new byte[8];
                int n = 0, r;
                while ((r = Read(buf, n)) > 0)
                {
                    n += r;
                    if (n < 8) continue;
                    Console.WriteLine($"收到：{BitConverter.ToString(buf)}  地址 {buf[1]}  命令 0x{buf[2]:X2}  序号 {buf[6]}");
                    n = 0;
                }
                Console.WriteLine("连接已断开");
                _stream = null;
            }
        }

        private static int Read(byte[] buf, int offset)
        {
            try { return _stream.Read(buf, offset, 8 - offset); }
            catch (Exception) { return 0; }
        }
    }
}
