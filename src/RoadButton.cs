/*
 * Holds one channel button's text, code, name, address, channel, on state and hidden flag, and
 * notifies bound views whenever any of them is set. SplitLabel is a separate static helper: it
 * only computes a code and a name, and assigning them to Code and Name is left to the caller.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace TelvaRex
{
    /// <summary>
    /// 代表一条航道按钮：Label(完整文字)、Code(如 G1 或 S10)、Name(去掉编码的中文名)、Address/Channel、状态、是否群组隐藏
    /// </summary>
    public class RoadButton : INotifyPropertyChanged
    {
        private string _label;
        private string _code;      // 仅编码，例如 "G1" / "S10" ；若无编码则为 ""
        private string _name;      // 去掉编码后的中文名，例如 "香山路1" / "20㎡ 单通道海缆路"
        private int _address;
        private int _channel;
        private bool _isOn;
        private bool _isHidden;

        
        /// <summary>
        /// Each setter raises PropertyChanged with its own property name on every assignment, even
        /// when the new value equals the old one.
        /// </summary>
        public string Label
        {
            get => _label;
            set { _label = value; OnPropertyChanged(nameof(Label)); }
        }
        public string Code
        {
            get => _code;
            set { _code = value; OnPropertyChanged(nameof(Code)); }
        }
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }
        public int Address
        {
            get => _address;
            set { _address = value; OnPropertyChanged(nameof(Address)); }
        }
        public int Channel
        {
            get => _channel;
            set { _channel = value; OnPropertyChanged(nameof(Channel)); }
        }
        public bool IsOn
        {
            get => _isOn;
            set { _isOn = value; OnPropertyChanged(nameof(IsOn)); }
        }
        public bool IsHidden
        {
            get => _isHidden;
            set { _isHidden = value; OnPropertyChanged(nameof(IsHidden)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached, because of the null-conditional invoke.
        /// </summary>
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// 把 label 拆成前缀编码(比如 G1/S10)和剩余名称；无编码时 code="" name=label
        /// </summary>
        public static void SplitLabel(string label, out string code, out string name)
        {
            // 匹配开头是 G 或 S 加数字
            var m = Regex.Match(label, @"^([GS]\d+)\s*(.*)$");
            // The code must be an uppercase G or S directly followed by digits at the very start.
            // For example, "G1 香山路1" gives code "G1" and name "香山路1", and "S10香山" gives "S10" and
            // "香山". Spaces after the code are dropped, while trailing spaces stay in the name.
            if (m.Success)
            {
                code = m.Groups[1].Value;    // "G1" 或 "S10"
                name = m.Groups[2].Value;    // 剩余中文名
            }
            else
            {
                // Lowercase "g1", "G 1" or a label starting with anything else ends up here. The
                // whole label becomes the name.
                code = "";
                name = label;               // 无编码
            }
        }
    }
}
