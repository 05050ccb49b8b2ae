// Stand-in for the RJCP.SerialPortStream package (namespace RJCP.IO.Ports), which no registry
// serves here. It holds only the serial port class the project names, and hands every call on to
// System.IO.Ports.SerialPort.
namespace RJCP.IO.Ports
{
    public class SerialPort : System.IO.Ports.SerialPort
    {
        public SerialPort(string portName, int baudRate) : base(portName, baudRate)
        {
        }
    }
}
