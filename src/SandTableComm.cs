/*
 * Drives a lamp controller over a serial port or TCP by sending 8-byte frames, and keeps a local
 * '0'/'1' picture of every lamp in mystate. InitFromConfig should run before Connect, because
 * NetOrCom, CommRev and the port settings decide which transport Connect opens and which one Send
 * writes to. The single-lamp and broadcast methods build a frame, append a checksum from GetCode,
 * send it, and then update mystate. Incoming frames arrive through ReceiveData (serial) or
 * NetReceiveData (TCP). Both hand them as hex text to RevToDo, which may mirror a lamp change and
 * raise ExternalToggle. Progress and errors are only reported through LogMsg, never thrown.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TelvaRex
{
    public class SandTableComm
    {
        private bool NetOrCom;      // true=串口, false=网络
        private bool CommRev;       // 是否启用接收
        private System.Net.Sockets.TcpClient _client;
private System.Net.Sockets.NetworkStream _stream;
private bool _isConnected = false;
        /// <summary>
        /// RevToDo overwrites these fields on every parsed frame, on whichever thread delivered it.
        /// </summary>
        private int ADDRchang;       // 外部激活→ADDR
        private int NUMchang;        // 外部激活→NUM

        // 默认ＩＰ地址和端口
        private string strlIp = "192.168.1.232";
        private int centerServicePort = 10000;
        private int sCommNum = 3;
        private string baudRate = "9600";
        /// <summary>
        /// One 32-character row of '0'/'1' per address 0–40. Channel n sits at index 32 - n, so
        /// channel 1 is the last character and channel 32 the first.
        /// </summary>
        private string[] mystate = new string[41];
        /// <summary>
        /// OpenComm replaces this instance with a fresh one after a failed open, so earlier
        /// settings and handlers on it are gone.
        /// </summary>
        private SerialPort serialport = new SerialPort();

        // —— 构造 —— 
        public event Action<string> LogMsg; // 定义日志事件
        /// <summary>
        /// Raised from RevToDo, so handlers run on the serial event thread or the TCP receive
        /// thread, not on the UI thread.
        /// </summary>
        public event Action<int, int, bool> ExternalToggle;   // (address, channel, isOn)
        /// <summary>
        /// Every lamp starts as off ('0') before any frame is sent.
        /// </summary>
        public SandTableComm()
        {
            for (int i = 0; i < mystate.Length; i++)
                mystate[i] = "00000000000000000000000000000000";
        }

        // —— 属性 —— 
        public int ComPort { get => sCommNum; set => sCommNum = value; }
        public string BaudRate { get => baudRate; set => baudRate = value; }

        /// <summary>
        /// 从 AppSettings 初始化 NetOrCom, CommRev, baudRate, sCommNum
        /// </summary>
        public void InitFromConfig()
        {
            try
            {
                // Fields are assigned one by one, so a failure part way through (for example a
                // DoSerial value that is not a number) keeps the values already set. NetOrCom and
                // CommRev are true only for the exact strings "Com" and "true".
                strlIp = System.Configuration.ConfigurationManager.AppSettings["DoIp"] ?? strlIp;
                baudRate = System.Configuration.ConfigurationManager.AppSettings["DoBaud"];
                sCommNum = Convert.ToInt16(System.Configuration.ConfigurationManager.AppSettings["DoSerial"]);
                NetOrCom = (System.Configuration.ConfigurationManager.AppSettings["NetOrCom"] == "Com");
                CommRev = (System.Configuration.ConfigurationManager.AppSettings["DoRev"] == "true");
            }
            catch (Exception ex)
            {
                Log("配置读取失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 对外统一的“Connect”入口：打开串口或网络
        /// </summary>
        public void Connect()
        {
            // Serial is used only when a port number is set and NetOrCom is true. Every other case
            // falls back to TCP. Send repeats the same test, so both always agree on the
            // transport.
            if (sCommNum != 0 && NetOrCom)
            {
                OpenComm();
            }
            else
            {
                Log("非COM口，联接: " + strlIp);
                TcpInit();
            }
        }

        /// <summary>
        /// 把所有灯状态置为 0 或 1
        /// </summary>
        public void To0(bool t)
        {
            // Changes only the local state and sends nothing. BroadOpen and BroadClose call it
            // after sending.
            string v = t ? "11111111111111111111111111111111" : "00000000000000000000000000000000";
            for (int i = 0; i < mystate.Length; i++)
                mystate[i] = v;
        }

        /// <summary>
        /// 打开单灯：地址 nAdd，序号 nXh
        /// </summary>
        public void OpenOneLight(int nAdd, int nXh)
        {
            try
            {
                // The frame is 0x55, address, 0x12, three zero bytes, channel, then the checksum.
                // An address or channel outside 0–255 makes Convert.ToByte throw, so nothing is
                // sent and the state is left as it was.
                byte[] bytes = new byte[8];
                bytes[0] = 0x55;
                bytes[1] = Convert.ToByte(nAdd);
                bytes[2] = 0x12;
                bytes[6] = Convert.ToByte(nXh);
                bytes[7] = GetCode(bytes);

                Send(bytes);
                Log($"打开灯，地址：{nAdd},序号：{nXh}");
                // This runs whenever Send returns normally, including when Send only logged a
                // closed port.
                ChangState("1", nAdd, nXh);
            }
            catch (Exception e)
            {
                Log("OpenOneLight " + e.Message);
            }
        }

        /// <summary>
        /// 关闭单灯：地址 nAdd，序号 nXh
        /// </summary>
        public void CloseOneLight(int nAdd, int nXh)
        {
            try
            {
                byte[] bytes = new byte[8];
                bytes[0] = 0x55;
                bytes[1] = Convert.ToByte(nAdd);
                // Same layout as OpenOneLight, except 0x11 in byte 2 and a '0' written into the
                // state.
                bytes[2] = 0x11;
                bytes[6] = Convert.ToByte(nXh);
                bytes[7] = GetCode(bytes);

                Send(bytes);
                Log($"关闭灯，地址：{nAdd},序号：{nXh}");
                ChangState("0", nAdd, nXh);
            }
            catch (Exception e)
            {
                Log("CloseOneLight " + e.Message);
            }
        }

        /// <summary>
        /// 通播全亮
        /// </summary>
        public void BroadOpen()
        {
            try
            {
                byte[] bytes = new byte[8];
                bytes[0] = 0x55;
                // Example checksum for this frame: 0x55+0xF5+0x13+4×0xFF = 0x559, and the low byte
                // is 0x59.
                bytes[1] = 0xF5;
                bytes[2] = 0x13;
                bytes[3] = 0xFF;
                bytes[4] = 0xFF;
                bytes[5] = 0xFF;
                bytes[6] = 0xFF;
                bytes[7] = GetCode(bytes);

                Send(bytes);
                Log("灯光通播全开");
                To0(true);
            }
            catch (Exception e)
            {
                Log("BroadOpen " + e.Message);
            }
        }

        /// <summary>
        /// 通播全灭
        /// </summary>
        public void BroadClose()
        {
            try
            {
                byte[] bytes = new byte[8];
                bytes[0] = 0x55;
                bytes[1] = 0xF5;
                bytes[2] = 0x13;
                // Bytes 3–6 stay zero here, which is the only difference from BroadOpen.
                bytes[7] = GetCode(bytes);

                Send(bytes);
                Log("灯光通播全关");
                To0(false);
            }
            catch (Exception e)
            {
                Log("BroadClose " + e.Message);
            }
        }

        /// <summary>
        /// 根据 NetOrCom 决定走串口或网络
        /// </summary>
        private void Send(byte[] buff)
        {
            if (sCommNum != 0 && NetOrCom)
            {
                if (serialport.IsOpen)
                {
                    serialport.Write(buff, 0, 8);
                }
                else
                {
                    Log("发送串口数据失败，串口未打开！");
                    // The frame is not sent again after the port is reopened.
                    OpenComm();
                }
            }
            else
            {
                TcpSend(buff, 0, 8);
            }
        }

        /// <summary>
        /// 计算校验和（最后一字节）
        /// </summary>
        public static byte GetCode(byte[] by)
        {
            // Adds every byte except the last. For OpenOneLight(3, 5) that is 0x55+0x03+0x12+0x05
            // = 0x6F. The first byte from BitConverter is the low byte of the sum on little-endian
            // machines.
            int code = 0;
            for (int i = 0; i < by.Length - 1; i++)
                code += by[i];

            return BitConverter.GetBytes(code)[0];
        }

        private void OpenComm()
        {
            try
            {
                int baud = 0;
                // A baud setting that is missing or not a number leaves the port closed, and
                // nothing is logged.
                if (!int.TryParse(baudRate, out baud)) return;

                if (serialport.IsOpen)
                    serialport.Close();

                serialport.PortName = "COM" + sCommNum;
                serialport.BaudRate = baud;
                serialport.Encoding = System.Text.Encoding.Unicode;
                serialport.Open();

                if (CommRev)
                {
                    // Removing the handler before adding it keeps repeated opens from attaching it
                    // twice.
                    serialport.DataReceived -= ReceiveData;
                    serialport.DataReceived += ReceiveData;
                }

                Log("打开串口！COM" + sCommNum);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                serialport = new SerialPort();
            }
        }

        /// <summary>
        /// 串口接收处理
        /// </summary>
        private void ReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            if (!CommRev) return;
            try
            {
                byte[] buf = new byte[8];
                // Handles every whole frame that has arrived. A partial frame stays in the buffer
                // until the event for its remaining bytes.
                while (serialport.BytesToRead >= 8)
                {
                    // Read can return fewer bytes than asked for, so it is repeated until the
                    // 8-byte buffer is full.
                    for (int n = 0; n < 8; )
                        n += serialport.Read(buf, n, 8 - n);
                    // Eight bytes become 16 hex characters without dashes, for example
                    // "550312000000056F".
                    RevToDo( BitConverter.ToString(buf).Replace("-", ""));
                }
            }
            catch { }
        }

        private void TcpInit()
        {
            try
            {
                _client = new TcpClient();
// Blocks until the connection is made or fails. The receive thread starts only after a successful
// connection, and it runs whether CommRev is set or not.
_client.Connect(strlIp, centerServicePort);
_stream = _client.GetStream();
_isConnected = true;
                Log($"成功连接：{strlIp}/{centerServicePort}");
                var th = new Thread(NetReceiveData) { IsBackground = true };
                th.Start();
            }
            catch (Exception ex)
            {
                _client?.Close();
                Log($"连接失败:{strlIp}/{centerServicePort}/{ex.Message}");
            }
        }


        private void TcpSend(byte[] buffer, int offset, int count)
        {
            try
            {
                // After Disconnect the stream is null, so every later send only logs until Connect
                // succeeds again.
                if (!_isConnected || _stream == null)
                {
                    Log("发送失败：未连接");
                    return;
                }
                _stream.Write(buffer, offset, count);
                Log($"发送成功：{BitConverter.ToString(buffer, offset, count)}");
            }
            catch (Exception exc)
            {
                // Disconnect also clears _isConnected, which ends the receive loop on its next
                // check or failing read.
                Log("发送错误：" + exc.Message);
                // 发送失败时安全断开
                Disconnect();
            }
        }

        private void NetReceiveData()
        {
            byte[] buf = new byte[8];
            while (_isConnected)
            {
                try
                {
                    // Read returns 0 once the server closes the connection, which ends the inner
                    // loop with n below 8.
                    int n = _stream.Read(buf, 0, 8);
                    // A frame can arrive in pieces, so reading goes on until all 8 bytes are in.
                    for (int r = n; r > 0 && n < 8; n += r)
                        r = _stream.Read(buf, n, 8 - n);
                    // An incomplete frame is never passed on, and the loop stops.
                    if (n < 8) break; // 服务器断开
                    // 处理收到的数据
                    RevToDo(BitConverter.ToString(buf).Replace("-", ""));
                }
                catch
                {
                    break;
                }
            }
            // 无论正常走出循环还是异常，都断开
            Disconnect();
        }

        /// <summary>
        /// 关闭 Socket 与流，扔掉 Shutdown 报错
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // Each step checks for null, because both a failed send and the receive thread can
                // call this.
                if (_stream != null)
                {
                    _stream.Close();
                    _stream.Dispose();
                }
                if (_client != null && _client.Connected)
                {
                    _client.Client.Shutdown(SocketShutdown.Both);
                    _client.Close();
                }
            }
            catch { }
            finally
            {
                // Runs even when closing throws, so the connection always ends up marked as down.
                _stream = null;
                _client = null;
                _isConnected = false;
            }
        }


        #region 接收解析

        private static string[] SplitString(string str, int splitSize)
        {
            // Rounds up, so "ABC" with size 2 gives "AB" and "C". A 16-character frame gives 8
            // pieces.
            int count = (str.Length + splitSize - 1) / splitSize;
            string[] pieces = new string[count];
            for (int i = 0; i < count; i++)
            {
                int startIndex = i * splitSize;
                int length = Math.Min(splitSize, str.Length - startIndex);
                pieces[i] = str.Substring(startIndex, length);
            }
            return pieces;
        }

        private void RevToDo(string hexString)
        {
            try
            {
                string[] hex = SplitString(hexString, 2);
                // Only bytes 0, 1, 2, 4, 5 and 6 are read, so at least 7 pieces are needed.
                if (hex.Length < 7) return;

                int b0 = Convert.ToInt32(hex[0], 16);
                ADDRchang = Convert.ToInt32(hex[1], 16);
                int b2 = Convert.ToInt32(hex[2], 16);
                int b4 = Convert.ToInt32(hex[4], 16);
                int b5 = Convert.ToInt32(hex[5], 16);
                NUMchang = Convert.ToInt32(hex[6], 16);

                // Accepts addresses 0–40 and channels 1–32 only, which matches the rows and
                // columns of mystate.
                if (ADDRchang > 40 || NUMchang > 32 || NUMchang == 0) return;
                
                // Frames starting with 0x16 that carry 0x12 or 0x11 are only logged, with no state
                // change.
                if (b0 == 0x16 && (b2 == 0x12 || b2 == 0x11))
                {
                    Log($"平板开关灯：{ADDRchang}/{NUMchang}");
                    return;
                }

                // Frames with these byte-2 values are dropped before any 0x37 case is checked.
                if (b2 == 0x20 || b2 == 0x14 || b2 == 0x0A || b2 == 0x31 || b2 == 0x32) return;


                // A 0x37 frame carrying 0x12 or 0x11 is repeated as this class's own open or close
                // frame, then reported through ExternalToggle.
                if (b0 == 0x37 && b2 == 0x12 && b4 == 0x00)
                {
                    OpenOneLight(ADDRchang, NUMchang);
                    ExternalToggle?.Invoke(ADDRchang, NUMchang, true);
                    Log($"其它终端激活开灯：{ADDRchang},{NUMchang}");
                    // Pauses the delivering thread for 200 ms before the next frame is read.
                    Thread.Sleep(200);
                }
                else if (b0 == 0x37 && b2 == 0x11 && b4 == 0x00)
                {
                    CloseOneLight(ADDRchang, NUMchang);
                    ExternalToggle?.Invoke(ADDRchang, NUMchang, false);
                    Log($"其它终端激活关灯：{ADDRchang},{NUMchang}");
                    Thread.Sleep(200);
                }
                else if (b0 == 0x37 && b2 == 0x30 && b5 == 0x00 && ADDRchang != 0)
                {
                    // A 0x30 frame toggles the lamp based on mystate: a '0' at position 32 −
                    // channel opens it, a '1' closes it. Address 0 is excluded from this case.
                    string row = mystate[ADDRchang];
                    int pos = 32 - NUMchang;
                    if (row.Substring(pos, 1) == "0")
                    {
                        OpenOneLight(ADDRchang, NUMchang);
                        ExternalToggle?.Invoke(ADDRchang, NUMchang, true);
                        Log($"IO激活开灯：{ADDRchang},{NUMchang}");
                        Thread.Sleep(200);
                    }
                    else
                    {
                        CloseOneLight(ADDRchang, NUMchang);
                        ExternalToggle?.Invoke(ADDRchang, NUMchang, false);
                        Log($"IO激活关灯：{ADDRchang},{NUMchang}");
                        Thread.Sleep(200);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("接收处理异常：" + ex.Message);
            }
        }
        #endregion

        private void ChangState(string chang, int addr, int num)
        {
            // Only addresses 0–40 have rows. Any other address is ignored without error.
            if (addr < 0 || addr >= mystate.Length) return;

            string row = mystate[addr];
            // Channel 1 maps to position 31 and channel 32 to position 0. Channel 0 (position 32)
            // and channel 33 (position −1) fall outside the row and are ignored.
            int pos = 32 - num;
            if (pos < 0 || pos >= row.Length) return;

            // The row is rebuilt around the single character, which keeps its length at 32.
            row = row.Substring(0, pos) + chang + row.Substring(pos + 1, 32 - pos - 1);
            mystate[addr] = row;
        }

        private void Log(string msg)
        {
            // Messages are dropped when no handler is attached.
            LogMsg?.Invoke(msg);
        }
    }
}
