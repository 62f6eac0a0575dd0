using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using Xunit;

namespace ALVOTOR.Tests
{
    // Monitor.Open_File (the .vm reader) and Reconnect's matching run inside WPF classes (Monitor is
    // an Item, Reconnect a UserControl), so they cannot run on Linux. This follows a saved connection
    // line through the WPF-free calls they make, in their order.
    public class ReconnectTests
    {
        [Fact]
        public void MonitorConnectionLineReadsBackToTheSavedDeviceAndItsScanKey()
        {
            var saved = new DeviceDef(7);
            Assert.True(saved.FindDevice(0));
            saved.Version = 1001;
            new ModbusParam(new ModbusTCP("127.0.0.1", 1502), saved.Address, saved);

            // Monitor.onSave's connection line.
            double v = saved.Version / 1000.0;
            string line = $"c1;{saved.Source.connectionType.ToString()};{saved.Source.GetConnectionFull};{saved.Address};{saved.type};{v.ToString("F3", ParamsColection.GetCulture(ParamFormat.Save))}";

            // Monitor.Open_File's 'c' branch.
            string[] parts = line.Trim().Split(';');
            Assert.True(Connection.GetConnectType(parts[1], out CONNECT_TYPE connectType));
            Assert.Equal(CONNECT_TYPE.TCP, connectType);
            Assert.True(byte.TryParse(parts[3], out byte address));
            Assert.True(ushort.TryParse(parts[4], out ushort devType));
            DeviceDef dev = new DeviceDef(address);
            Assert.True(dev.FindDevice(devType));
            Assert.True(ParamsColection.DecodeReal(parts[5], out double ver));
            Assert.Equal(1.001, ver);
            string connect = parts[2].Trim();

            // Reconnect scans the TCP row at the saved endpoint and address (:332-338); its first
            // pass accepts a found device whose connection name equals the saved text (:554-556).
            Assert.True(ToolFuncs.CheckIPTCP(connect, true, out string ip, out ushort port));
            var found = new DeviceDef(address);
            found.FindDevice(devType);
            new ModbusParam(ModbusTCP.GetTCPByIP(ip, port), address, found);
            Assert.Equal(connect, found.Source.GetConnectionName);
            Assert.Equal(dev.Name, found.Name);
        }
    }
}
