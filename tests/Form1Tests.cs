/*
 * Runs the receiver program end to end under xUnit. Each test saves a port name into Settings,
 * starts the program's entry point on its own STA thread and reaches the form's private fields and
 * handlers through reflection. Calls that touch controls go through OnUi so they run on the form's
 * thread. Press writes a line to the device file, waits for the bytes to reach the form's port,
 * raises DataReceived itself and reads back the key log. Dispose closes the form, joins its thread
 * and closes the port before the next test starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using IRReceiver.Properties;
using Xunit;

namespace IRReceiver.Tests
{
    /// <summary>
    /// Each test starts the program through its own Program.Main on the device stand-in's port,
    /// with HOME and IR_KEYLOG set by run.sh.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        const string Port = "/dev/ttyUSB0";
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// IR_DEVICE overrides the file Press writes into; KeyLog has no fallback, so Press needs
        /// IR_KEYLOG to be set.
        /// </summary>
        static readonly string Device = Environment.GetEnvironmentVariable("IR_DEVICE") ?? "/tmp/ir-device";
        static readonly string KeyLog = Environment.GetEnvironmentVariable("IR_KEYLOG");

        Thread ui;
        Form1 form;

        /// <summary>
        /// The name is saved before the entry point runs so the form sees it as it loads; the form
        /// is then taken once it is visible.
        /// </summary>
        Form1 Start(string savedPort)
        {
            Settings.Default.portname = savedPort;
            Settings.Default.Save();
            // Invoking EntryPoint runs Program.Main as the real start-up, and Windows Forms needs
            // the thread to be STA.
            ui = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible);
            form = (Form1)Application.OpenForms[0];
            return form;
        }

        /// <summary>
        /// Closing the form ends Application.Run, which lets the UI thread be joined.
        /// </summary>
        public void Dispose()
        {
            OnUi(() => { form.Close(); return 0; });
            ui.Join();
            // The port would close with the program's process; here the process goes on.
            SerialPort.Close();
        }

        /// <summary>
        /// Control.Invoke runs the call on the form's thread and returns its result as object,
        /// hence the cast.
        /// </summary>
        T OnUi<T>(Func<T> call) => (T)form.Invoke(call);

        object Field(string name) => typeof(Form1).GetField(name, Any).GetValue(form);

        SerialPort SerialPort => (SerialPort)Field("_serialPort");

        ComboBox PortList => (ComboBox)Field("portName");

        /// <summary>
        /// Polls every 50 ms and fails after 100 tries, about five seconds.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int tries = 0; !condition(); tries++)
            {
                Assert.True(tries < 100, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends one line through the device stand-in and raises DataReceived as Windows would;
        /// returns the key events that SendInput received.
        /// </summary>
        string[] Press(string line)
        {
            // The log is emptied first so only the events caused by this line are returned.
            File.WriteAllText(KeyLog, "");
            File.WriteAllText(Device, line + "\n");
            // The event is raised only once the line has arrived, so the handler has bytes to
            // read.
            WaitFor(() => SerialPort.BytesToRead > 0);
            var chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), Any, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", Any, null, new[] { typeof(SerialDataReceivedEventArgs) }, null)
                .Invoke(SerialPort, new[] { chars });
            return File.ReadAllLines(KeyLog);
        }

        /// <summary>
        /// Cloned so a test can change timings without altering the form's own Buttons table, which
        /// later presses decode against.
        /// </summary>
        int[] Timings(string button) => (int[])((Dictionary<string, int[]>)Field("Buttons"))[button].Clone();

        [Fact]
        public void StartListsTheSerialPortsAndSetsTheTrayIcon()
        {
            Start("");

            Assert.Equal("IR Receiver", form.Text);
            Assert.Contains(Port, OnUi(() => PortList.Items.Cast<object>()));
            Assert.NotNull(((NotifyIcon)Field("notifyIcon1")).Icon);
            Assert.False(SerialPort.IsOpen);
        }

        [Fact]
        public void PickingAPortSavesItAndOpensItAt115200()
        {
            Start("");

            // Selecting by index raises the selection change on the UI thread; the asserts then
            // expect the name saved and the port open.
            OnUi(() => PortList.SelectedIndex = PortList.Items.IndexOf(Port));

            Settings.Default.Reload();
            Assert.Equal(Port, Settings.Default.portname);
            Assert.True(SerialPort.IsOpen);
            Assert.Equal(Port, SerialPort.PortName);
            Assert.Equal(115200, SerialPort.BaudRate);
        }

        [Theory]
        [InlineData(Port, true)]
        [InlineData("/dev/ttyUSB9", false)]
        public void NextStartOpensTheSavedPortOnlyIfPresent(string saved, bool opened)
        {
            Start(saved);

            Assert.Equal(opened, SerialPort.IsOpen);
            Assert.Equal(opened ? Port : "", OnUi(() => PortList.Text));
        }

        [Fact]
        public void MinimizingHidesTheWindowAndTheTrayDoubleClickRestoresIt()
        {
            Start("");

            OnUi(() => form.WindowState = FormWindowState.Minimized);
            WaitFor(() => !OnUi(() => form.Visible));

            OnUi(() => typeof(Form1).GetMethod("notifyIcon1_MouseDoubleClick", Any)
                .Invoke(form, new object[] { null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));
            WaitFor(() => OnUi(() => form.WindowState) == FormWindowState.Normal);
        }

        [Fact]
        public void ARemoteButtonPressesItsMappedKeys()
        {
            Start(Port);

            // Each change stays within 99 of the stored timing, below the 100 allowed, and
            // play[59] is the last of the 60 fields, so the line still decodes as Play.
            int[] play = Timings("Button_Play");
            play[1] += 99;
            play[30] -= 60;
            play[59] += 1;

            string[] keys = Press(string.Join(",", play));

            Assert.Equal(new[] { "0x10 down", "0x11 down", "0x50 down", "0x50 up", "0x10 up", "0x11 up" }, keys);
        }

        [Fact]
        public void DecodeMatchesWithin100AndDropsBadLines()
        {
            Start(Port);
            int[] button1 = Timings("Button_1");
            // The same timings as text, with field 5 made non-numeric for the last check.
            string[] fields = Array.ConvertAll(button1, timing => timing.ToString());
            fields[5] = "x";

            // 100 off either way still matches; 101 off, no button does, and the key-up that
            // virtualKeyboard always sends then carries no key code.
            button1[1] += 100;
            Assert.Equal(new[] { "0x61 down", "0x61 up" }, Press(string.Join(",", button1)));
            // From 100 above, subtracting 200 leaves the field 100 below, still a match; the next
            // step makes it 101 below.
            button1[1] -= 200;
            Assert.Equal(new[] { "0x61 down", "0x61 up" }, Press(string.Join(",", button1)));
            button1[1] -= 1;
            Assert.Equal(new[] { "0x00 up" }, Press(string.Join(",", button1)));
            // Sixty-four zeros parse as numbers but match no button.
            Assert.Equal(new[] { "0x00 up" }, Press(string.Join(",", new int[64])));
            // Fewer than 60 fields, or a field that is not a number, throws in decode: no event.
            Assert.Empty(Press(string.Join(",", Timings("Button_1").Take(59))));
            Assert.Empty(Press(string.Join(",", fields)));
        }
    }
}
