// Stand-in for the serial event thread that .NET Framework runs on Windows, which Mono lacks:
// Mono never raises SerialPort.DataReceived. This launcher starts the program's own Program.Main
// and, while Form1's port is open and has bytes to read, raises that port's DataReceived on a
// worker thread through SerialPort's internal OnDataReceived, as Windows would.
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

static class Launcher
{
    [STAThread]
    static void Main()
    {
        const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IRReceiver.exe"));
        FieldInfo port = program.GetType("IRReceiver.Form1").GetField("_serialPort", any);
        MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", any, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        object chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), any, null, new object[] { SerialData.Chars }, null);

        Thread events = new Thread(() =>
        {
            while (true)
            {
                SerialPort serialPort = (SerialPort)port.GetValue(null);
                try
                {
                    if (serialPort != null && serialPort.IsOpen && serialPort.BytesToRead > 0)
                        raise.Invoke(serialPort, new object[] { chars });
                }
                catch (Exception)
                {
                    // The port was closed between the check and the read; try again.
                }
                Thread.Sleep(10);
            }
        });
        events.IsBackground = true;
        events.Start();
        program.EntryPoint.Invoke(null, null);
    }
}
