/*
 * Checks how SplitLabel separates a code prefix from a label and that every RoadButton setter
 * raises PropertyChanged.
 */
using System.Collections.Generic;
using Xunit;

namespace TelvaRex
{
    public class RoadButtonTests
    {
        /// <summary>
        /// A lowercase prefix is not taken as a code: the code comes back empty and the whole label
        /// becomes the name.
        /// </summary>
        [Theory]
        [InlineData("G1 香山路1", "G1", "香山路1")]
        [InlineData("g1 香山路", "", "g1 香山路")]
        public void SplitLabelSeparatesCodeFromName(string label, string code, string name)
        {
            RoadButton.SplitLabel(label, out string c, out string n);
            Assert.Equal(code, c);
            Assert.Equal(name, n);
        }

        [Fact]
        public void EveryPropertySetRaisesPropertyChanged()
        {
            var b = new RoadButton();
            var names = new List<string>();
            b.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            b.Label = "G1 香山路1"; b.Code = "G1"; b.Name = "香山路1";
            // IsOn is set to true twice and both sets raise, so a setter raises even when the
            // value is unchanged.
            b.Address = 1; b.Channel = 2; b.IsOn = true; b.IsHidden = false; b.IsOn = true;
            Assert.Equal(new[] { "Label", "Code", "Name", "Address", "Channel", "IsOn", "IsHidden", "IsOn" }, names);
        }
    }
}
