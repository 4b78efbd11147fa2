/*
 * Integration tests that run SandTableComm against the Controller harness over loopback TCP and
 * check the exact 8-byte frames it sends and the log lines it writes. In each expected frame the
 * last byte is the low byte of the sum of the first seven: 55+03+12+05 gives 6F in
 * 550312000000056F. Because TCP keeps order, a ReadFrame that returns the expected frame also
 * proves no other frame was sent before it.
 */
using System;
using System.IO;
using Xunit;

namespace TelvaRex
{
    public class SandTableCommTests
    {
        [Fact]
        public void TcpLinkConnectsToConfiguredAddressAndDropsWhenControllerCloses()
        {
            using (var c = new Controller())
            {
                c.Connect();
                Assert.Contains("127.0.0.1/10000", c.WaitLog("成功连接"));
                c.CloseLink();
                // Gives SandTableComm time to see the closed link, so the send is refused and
                // logged instead of written.
                System.Threading.Thread.Sleep(500);
                c.Comm.OpenOneLight(1, 1);
                c.WaitLog("发送失败：未连接");
            }
        }

        [Fact]
        public void UnreachableControllerLogsConnectFailure()
        {
            var comm = new SandTableComm();
            string log = null;
            comm.LogMsg += m => { if (m.Contains("连接失败")) log = m; };
            comm.InitFromConfig();
            // Nothing listens on port 10000 here, so Connect fails; it logs rather than throws,
            // which lets the assertion run.
            comm.Connect();
            Assert.Contains("127.0.0.1/10000", log);
        }

        [Fact]
        public void OneLightSendsOpenAndCloseFramesAndSkipsAddressOutOfRange()
        {
            using (var c = new Controller())
            {
                c.Connect();
                c.Comm.OpenOneLight(3, 5);
                Assert.Equal("550312000000056F", c.ReadFrame());
                c.WaitLog("打开灯，地址：3,序号：5");
                // Address 256 gives no frame, only a log naming OpenOneLight; the next ReadFrame
                // getting the close frame confirms nothing went out.
                c.Comm.OpenOneLight(256, 5);
                c.WaitLog("OpenOneLight");
                c.Comm.CloseOneLight(3, 5);
                Assert.Equal("550311000000056E", c.ReadFrame());
                c.WaitLog("关闭灯，地址：3,序号：5");
            }
        }

        [Fact]
        public void IoInputTogglesByStateTable()
        {
            using (var c = new Controller())
            {
                c.Connect();
                c.Comm.OpenOneLight(2, 3);
                c.ReadFrame();
                // Per these logs, command 30 in an incoming frame is an IO input: it flips the
                // stored state of that address and channel and sends the matching frame, closing
                // 2/3 here because OpenOneLight left it on.
                c.Send("3702300000000300");
                Assert.Equal("550211000000036B", c.ReadFrame());
                c.WaitLog("IO激活关灯：2,3");
                c.Send("3702300000000300");
                Assert.Equal("550212000000036C", c.ReadFrame());
                c.WaitLog("IO激活开灯：2,3");
                // Address 0x0C was never switched, so its first IO input opens it and the second
                // closes it.
                c.Send("370C300000000300");
                Assert.Equal("550C120000000376", c.ReadFrame());
                c.Send("370C300000000300");
                Assert.Equal("550C110000000375", c.ReadFrame());
            }
        }

        [Fact]
        public void BroadcastSendsFramesAndSetsWholeTable()
        {
            using (var c = new Controller())
            {
                c.Connect();
                c.Comm.BroadOpen();
                Assert.Equal("55F513FFFFFFFF59", c.ReadFrame());
                c.WaitLog("灯光通播全开");
                // Channel 0x20 is 32; after BroadOpen the IO input closes 9/32, and after
                // BroadClose it opens it.
                c.Send("3709300000002000");
                Assert.Equal("550911000000208F", c.ReadFrame());
                c.WaitLog("IO激活关灯：9,32");
                c.Comm.BroadClose();
                Assert.Equal("55F513000000005D", c.ReadFrame());
                c.Send("3709300000002000");
                Assert.Equal("5509120000002090", c.ReadFrame());
                c.WaitLog("IO激活开灯：9,32");
                // The IO input before this left 9/32 on, yet after To0(false) the same input is
                // expected to open it again.
                c.Comm.To0(false);
                c.Send("3709300000002000");
                Assert.Equal("5509120000002090", c.ReadFrame());
            }
        }

        [Fact]
        public void OtherTerminalSwitchesLightAndRaisesExternalToggle()
        {
            using (var c = new Controller())
            {
                string toggled = null;
                c.Comm.ExternalToggle += (a, n, on) => toggled = $"{a}/{n}/{on}";
                c.Connect();
                // Command 12 or 11 from another terminal is echoed back with the 55 header and
                // raises ExternalToggle with address, channel and state.
                c.Send("3702120000000700");
                Assert.Equal("5502120000000770", c.ReadFrame());
                c.WaitLog("其它终端激活开灯：2,7");
                Assert.Equal("2/7/True", toggled);
                c.Send("3702110000000700");
                Assert.Equal("550211000000076F", c.ReadFrame());
                c.WaitLog("其它终端激活关灯：2,7");
                Assert.Equal("2/7/False", toggled);
            }
        }

        [Fact]
        public void TabletAndIgnoredFramesSendNothing()
        {
            using (var c = new Controller())
            {
                int toggles = 0;
                c.Comm.ExternalToggle += (a, n, on) => toggles++;
                c.Connect();
                // A frame starting 16 is only logged: it sends nothing and raises no
                // ExternalToggle.
                c.Send("1602120000000700");
                c.WaitLog("平板开关灯：2/7");
                // Each frame varies the accepted one in its command, address, channel or a middle
                // byte; none gets a reply, since the next ReadFrame returns the reply to
                // 3701120000000100, and none raises ExternalToggle.
                foreach (var frame in new[] { "3702200000000700", "3729120000000700", "3702120000000000",
                                              "3702120000002100", "3702120001000700", "3700300000000700" })
                    c.Send(frame);
                c.Send("3701120000000100");
                Assert.Equal("5501120000000169", c.ReadFrame());
                c.WaitLog("其它终端激活开灯：1,1");
                Assert.Equal(1, toggles);
            }
        }

        [Fact]
        public void ComWithSerialZeroUsesTcpAndComPortSelectsSerial()
        {
            // NetOrCom 为 Com、DoSerial 为 0 的配置只能在另一个 AppDomain 中读到
            string file = Path.GetTempFileName();
            // The temporary file becomes the whole configuration of the new domain, so Controller
            // there reads these four settings instead of App.config.
            File.WriteAllText(file, "<configuration><appSettings><add key=\"DoBaud\" value=\"9600\" />" +
                "<add key=\"DoSerial\" value=\"0\" /><add key=\"NetOrCom\" value=\"Com\" />" +
                "<add key=\"DoIp\" value=\"127.0.0.1\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain("Com", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                // DoCallBack needs a static method with no captured state; the whole Controller
                // test runs inside that domain.
                domain.DoCallBack(ComWithSerialZero);
            }
            finally
            {
                // Runs even when an assertion fails, so the domain is unloaded and the temporary
                // file removed either way.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        private static void ComWithSerialZero()
        {
            using (var c = new Controller())
            {
                c.Connect();
                // With serial port 0, Com mode logs 非COM口 and still uses TCP, as the frame read
                // next shows.
                c.WaitLog("非COM口");
                c.Comm.OpenOneLight(3, 5);
                Assert.Equal("550312000000056F", c.ReadFrame());
                // The test expects that, after ComPort 9 and a reconnect, the close goes to the
                // serial path and is logged as failed because that port is not open.
                c.Comm.ComPort = 9;
                c.Comm.Connect();
                c.Comm.CloseOneLight(3, 5);
                c.WaitLog("发送串口数据失败，串口未打开！");
            }
        }
    }
}
