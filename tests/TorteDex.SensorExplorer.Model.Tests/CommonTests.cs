using System.Collections.Generic;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ComPortsSortByNumber()
        {
            var ports = new List<string> { "COM10", "COM2", "COM1" };
            ports.Sort(Common.CompareComPorts);
            Assert.Equal(new[] { "COM1", "COM2", "COM10" }, ports);
        }

        [Fact]
        public void NamesThatAreNotComPortsCompareAsText()
        {
            Assert.True(Common.CompareComPorts("/dev/ttyS1", "/dev/ttyS0") > 0);
            Assert.Equal(0, Common.CompareComPorts("COM3", "COM3"));
        }
    }
}
