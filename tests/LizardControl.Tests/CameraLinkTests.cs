/*
 * Runs VISCA through ComPort against the device program from stubs/camera over a socat pty pair,
 * so each test checks what reaches the shared parameters and the traffic log after real serial
 * round trips. The constructor builds the link before every test, and Dispose takes it down in
 * reverse order: the port is closed before socat goes. Tests set speeds and requests in
 * data.param, then use WaitFor to poll until the device's moving positions come back through
 * inquiry replies. Logged and CountLogged read the rawInput lines to see which messages went out
 * and which came back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LizardControl;
using Xunit;

namespace LizardControl.Tests
{
    /// <summary>
    /// The camera jobs end to end: ComPort and VISCA on COM3, a pty pair made by socat in the
    /// working directory, and the camera stand-in (stubs/camera) on its other end. Each test writes
    /// the parameters the way MainWindow's key handlers write them.
    /// </summary>
    public sealed class CameraLinkTests : IDisposable
    {
        /// <summary>
        /// ComPort turns port number 3 into COM3, the name of the pty link that socat creates in
        /// the working directory, as the "[ COM3: …]" status text shows.
        /// </summary>
        const int PortNo = 3;
        readonly Process socat, camera;
        readonly SharedData data = VISCATests.NewSharedData();
        readonly ComPort comPort;

        public CameraLinkTests()
        {
            // Leftover links are removed first, so the WaitFor below can only be satisfied by the
            // links this socat creates.
            File.Delete("COM3");
            File.Delete("camera");
            socat = Process.Start("socat", "pty,raw,echo=0,link=COM3 pty,raw,echo=0,link=camera");
            WaitFor(() => File.Exists("COM3") && File.Exists("camera"));
            // The device program starts only once both links exist, and it is given the other end,
            // "camera". Its DLL is loaded from the test output directory.
            camera = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "CameraStandIn.dll") + " camera");
            comPort = new ComPort(data);
        }

        public void Dispose()
        {
            comPort.Close();
            // Closing is waited on before socat is killed, so the port is confirmed closed before
            // its pty disappears.
            WaitFor(() => !comPort.IsOpen());
            camera.Kill();
            socat.Kill();
            camera.WaitForExit();
            socat.WaitForExit();
            File.Delete("COM3");
            File.Delete("camera");
        }

        int this[SharedData.ParamID id]
        {
            get { return data.param[(int)id]; }
            set { data.param[(int)id] = value; }
        }

        /// <summary>
        /// Polls every 20 ms for up to the given number of seconds, then checks once more and
        /// asserts. A condition met right at the deadline still passes, and a timeout fails the
        /// test with the message.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(20);
            Assert.True(condition(), "condition not met within " + seconds + " s");
        }

        /// <summary>
        /// Each log line ends with the message's hex, and lines for sent messages end with two
        /// spaces and an arrow. So "883001FF  →" matches only the outgoing address set, while
        /// "883002FF" matches the reply.
        /// </summary>
        bool Logged(string record)
        {
            return data.rawInput.Any(line => line.EndsWith(record));
        }

        int CountLogged(string record)
        {
            return data.rawInput.Count(line => line.EndsWith(record));
        }

        /// <summary>
        /// The device starts in auto focus, and FOCUS_MODE starts at 0. It reads 2 only after the
        /// handshake is done and the focus mode inquiry has been answered.
        /// </summary>
        void OpenAndWaitForTheDevice()
        {
            comPort.Open(PortNo);
            WaitFor(() => this[SharedData.ParamID.FOCUS_MODE] == 2);
        }

        [Fact]
        public void Open_ReportsThePort_LogsTheTraffic_AndReadsTheDevice()
        {
            // stale readings, so that the device's zero positions are seen to land
            this[SharedData.ParamID.ZOOM_POS] = this[SharedData.ParamID.ANGLE_POS1] = this[SharedData.ParamID.ANGLE_POS2] = -1;
            comPort.Open(PortNo);
            WaitFor(() => comPort.IsOpen());
            WaitFor(() => data.portStatus.Contains("COM3 opened\n"));
            Assert.Equal("[ COM3: 9600, None, 8, One ]   Open ", comPort.StatusText());
            Assert.True(Logged("PORT OPENED"));

            // The motor data inquiry comes after the focus, zoom and both position inquiries, and
            // messages go one at a time. So once it is logged, the earlier replies have been
            // decoded.
            WaitFor(() => Logged("8109064AFF  →"));
            Assert.True(Logged("883001FF  →") && Logged("883002FF"));
            // Without the arrow, the second match is the device's echo of the interface clear, not
            // the sent message.
            Assert.True(Logged("88010001FF  →") && Logged("88010001FF"));
            Assert.Equal(2, this[SharedData.ParamID.FOCUS_MODE]);
            // 0x1000 is the device's starting focus position. The -1s set above must be replaced
            // by its zero starts.
            Assert.Equal(0x1000, this[SharedData.ParamID.FOCUS_POS]);
            Assert.Equal(0, this[SharedData.ParamID.ZOOM_POS]);
            Assert.Equal(0, this[SharedData.ParamID.ANGLE_POS1]);
            Assert.Equal(0, this[SharedData.ParamID.ANGLE_POS2]);
        }

        [Fact]
        public void TiltAndPan_MoveTheHead_StopAtZero_AndParkBringsItHome()
        {
            OpenAndWaitForTheDevice();
            this[SharedData.ParamID.TILT_SPEED] = 12;     // up arrow
            this[SharedData.ParamID.PAN_SPEED] = -12;     // left arrow
            // Tilt 12 and pan -12 both go out with direction 01, which moves the device's tilt up
            // and its pan down the scale at 12 × 200 = 2400 units a second. Both thresholds pass
            // in about half a second. ANGLE_POS1 holds tilt and ANGLE_POS2 holds pan.
            WaitFor(() => this[SharedData.ParamID.ANGLE_POS1] > 1000 && this[SharedData.ParamID.ANGLE_POS2] < -1000);

            this[SharedData.ParamID.TILT_SPEED] = 0;      // keys released
            this[SharedData.ParamID.PAN_SPEED] = 0;
            // Zero speeds are sent as speeds 01 01 with both directions 03, which the device takes
            // as a stop.
            WaitFor(() => Logged("8101060101010303FF  →"));
            // A poll sent after the stop goes out only once the one before it has been answered.
            int polls = CountLogged("81090612FF  →");
            // The count may include polls sent before the stop. Waiting for two more means a poll
            // sent after the stop has been answered, so the readings taken next come from a
            // stopped head.
            WaitFor(() => CountLogged("81090612FF  →") > polls + 1);
            int tilt = this[SharedData.ParamID.ANGLE_POS1], pan = this[SharedData.ParamID.ANGLE_POS2];
            // Three more answered polls with unchanged values show that the positions no longer
            // move.
            WaitFor(() => CountLogged("81090612FF  →") > polls + 4);
            Assert.Equal(tilt, this[SharedData.ParamID.ANGLE_POS1]);
            Assert.Equal(pan, this[SharedData.ParamID.ANGLE_POS2]);

            this[SharedData.ParamID.PARK] = 1;            // Home key
            // Home puts both device axes at 0 at once. PARK goes back to 0 when the command
            // completes.
            WaitFor(() => this[SharedData.ParamID.ANGLE_POS1] == 0 && this[SharedData.ParamID.ANGLE_POS2] == 0);
            WaitFor(() => this[SharedData.ParamID.PARK] == 0);
        }

        [Fact]
        public void ZoomAndFocus_MoveTheLens_AndFocusModeToggles()
        {
            OpenAndWaitForTheDevice();
            this[SharedData.ParamID.ZOOM_SPEED] = 8;      // Page Up
            this[SharedData.ParamID.FOCUS_SPEED] = 8;     // End
            // Both speeds of 8 go out as byte 27, which the device turns into 8 × 1024 = 8192
            // units a second. Zoom from 0 and focus from 0x1000 each need 0x800 more, about a
            // quarter of a second. Focus moves only because the manual mode command goes out
            // first, which FOCUS_MODE then reads back as 3.
            WaitFor(() => this[SharedData.ParamID.ZOOM_POS] > 0x800 && this[SharedData.ParamID.FOCUS_POS] > 0x1800);
            WaitFor(() => this[SharedData.ParamID.FOCUS_MODE] == 3);

            // F, as toggleFocusMode does it
            this[SharedData.ParamID.FOCUS_MODE_CMD] = this[SharedData.ParamID.FOCUS_MODE] == 3 ? 2 : 3;
            // Asking for 2 puts the device back in auto and stops its focus. The next focus mode
            // reply sets FOCUS_MODE to 2.
            WaitFor(() => this[SharedData.ParamID.FOCUS_MODE] == 2);
        }

        [Fact]
        public void LedSpeeds_DriveTheLedController()
        {
            OpenAndWaitForTheDevice();
            this[SharedData.ParamID.LED1_SPEED] = 12;     // Shift + up arrow
            this[SharedData.ParamID.LED2_SPEED] = 12;     // Shift + right arrow
            // LED1 rides on the tilt bytes and LED2 on the pan bytes. Positive speeds raise both
            // from 0 at 12 × 20 = 240 units a second, passing 100 in under half a second.
            WaitFor(() => this[SharedData.ParamID.LED1] > 100 && this[SharedData.ParamID.LED2] > 100);
        }

        [Fact]
        public void FastUpdate_FillsTheTestDataFromThePTC90Data()
        {
            OpenAndWaitForTheDevice();
            this[SharedData.ParamID.UPDATE_RATE] = 1;
            this[SharedData.ParamID.TILT_SPEED] = 10;
            this[SharedData.ParamID.PAN_SPEED] = -10;
            // In the device's motor data, IR is 512 plus position / 64, so rising tilt lifts IR1
            // above 512 and falling pan drops IR2 below it. Speeds are rate / 10, which is ±200
            // here, and the encoders follow the signed positions. The tilt motor comes first in
            // the reply and fills the "1" parameters.
            WaitFor(() => this[SharedData.ParamID.IR1] > 512 && this[SharedData.ParamID.IR2] < 512
                && this[SharedData.ParamID.ANGLE_SPEED1] > 0 && this[SharedData.ParamID.ANGLE_SPEED2] < 0
                && this[SharedData.ParamID.ENCODER1] > 0 && this[SharedData.ParamID.ENCODER2] < 0);
        }

        [Fact]
        public void OpenWithoutDevice_Fails_AndClose_ClosesThePort()
        {
            // No COM8 link exists, so opening fails. The same ComPort can still open COM3
            // afterwards.
            comPort.Open(8);
            WaitFor(() => data.portStatus.Contains("Failed to open serial port COM8"));
            Assert.Equal("[ No COM-port is selected ]", comPort.StatusText());
            Assert.False(comPort.IsOpen());

            comPort.Open(PortNo);
            WaitFor(() => comPort.IsOpen());
            comPort.Close();
            WaitFor(() => data.portStatus.Contains("Port Closed\n"));
            Assert.False(comPort.IsOpen());
        }
    }
}
