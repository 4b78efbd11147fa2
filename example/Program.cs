/*
 * Drives SandTableComm from the console. It loads settings, connects, and builds three RoadButtons
 * on address 1 with channels 1 to 3. It then switches each light on and off and sends a broadcast
 * open and close. Button changes and log lines are echoed to the console, and ExternalToggle keeps
 * each IsOn in step with switches made elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelvaRex
{
    /// <summary>
    /// 示例：代替宿主窗口，用 SandTableComm 开关 RoadButton 的灯
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Console.OutputEncoding = Encoding.UTF8;
            var comm = new SandTableComm();
            // Subscribed before InitFromConfig and Connect so their log lines reach the console; a
            // failed connect is logged rather than thrown, so the example still runs on.
            comm.LogMsg += msg => Console.WriteLine("[日志] " + msg);
            comm.InitFromConfig();
            comm.Connect();

            var buttons = new List<RoadButton>();
            string[] labels = { "G1 香山路1", "S10 20㎡ 单通道海缆路", "滨海大道" };
            for (int i = 0; i < labels.Length; i++)
            {
                var button = new RoadButton();
                button.PropertyChanged += (s, e) => Console.WriteLine(
                    $"[按钮] {((RoadButton)s).Label} {e.PropertyName} = {s.GetType().GetProperty(e.PropertyName).GetValue(s)}");
                // Per the tests, "G1 香山路1" splits into code "G1" and name "香山路1".
                RoadButton.SplitLabel(labels[i], out string code, out string name);
                button.Label = labels[i];
                button.Code = code;
                button.Name = name;
                button.Address = 1;
                button.Channel = i + 1;
                buttons.Add(button);
            }
            // Switches from other terminals arrive as ExternalToggle; matching on both address and
            // channel updates only that one button.
            comm.ExternalToggle += (address, channel, isOn) =>
            {
                foreach (var button in buttons)
                    if (button.Address == address && button.Channel == channel)
                        button.IsOn = isOn;
            };

            foreach (var button in buttons)
            {
                // IsOn is set right after each call without waiting for any reply, so it shows
                // what was sent, not what the device did.
                comm.OpenOneLight(button.Address, button.Channel);
                button.IsOn = true;
                comm.CloseOneLight(button.Address, button.Channel);
                button.IsOn = false;
            }
            comm.BroadOpen();
            comm.BroadClose();

            Console.WriteLine("按回车键退出");
            Console.ReadLine();
        }
    }
}
