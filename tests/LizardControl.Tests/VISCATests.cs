/*
 * Drives VISCA directly, with no port. Send gives messageToSend the milliseconds elapsed since the
 * previous call and returns the hex it would write, and Reply hands the device's bytes to
 * messageReceive. Handshake and NextCommand carry a fresh VISCA past the start-up sequence and
 * past the inquiries it interleaves, so the facts can look at single commands. xUnit builds the
 * class once per test, so every fact gets new SharedData and a new VISCA. The facts pin down
 * timing, speed and mode encoding, and reply decoding, plus ComPort.ToHexString and the low-pass
 * filter.
 */
using System;
using System.Collections.Concurrent;
using LizardControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LizardControl.Tests
{
    /// <summary>
    /// The camera link's rules, through VISCA as ComPort drives it: messageToSend with the elapsed
    /// milliseconds, messageReceive with the reply bytes.
    /// </summary>
    public class VISCATests
    {
        /// <summary>
        /// SharedData as MainWindow's constructor sets it up: three queues and every ParamID at 0.
        /// </summary>
        internal static SharedData NewSharedData()
        {
            SharedData data = new SharedData();
            data.rawInput = new ConcurrentQueue<string>();
            data.param = new ConcurrentDictionary<int, int>();
            data.portStatus = new ConcurrentQueue<string>();
            // The update function keeps any existing value, so each number in the enum gets a
            // single 0 entry, even if two names share a number.
            foreach (int i in Enum.GetValues(typeof(SharedData.ParamID)))
                data.param.AddOrUpdate(i, 0, (key, oldValue) => oldValue);
            return data;
        }

        readonly SharedData data = NewSharedData();
        readonly VISCA visca;

        public VISCATests()
        {
            visca = new VISCA(data);
        }

        int this[SharedData.ParamID id]
        {
            get { return data.param[(int)id]; }
            set { data.param[(int)id] = value; }
        }

        /// <summary>
        /// A null from messageToSend means nothing is due yet.
        /// </summary>
        string Send(int ms)
        {
            byte[] message = visca.messageToSend(ms);
            return message == null ? null : ComPort.ToHexString(message);
        }

        void Reply(string hex)
        {
            byte[] bytes = Convert.FromHexString(hex);
            visca.messageReceive(bytes, bytes.Length);
        }

        /// <summary>
        /// Ends the start-up period and answers the address set and interface clear.
        /// </summary>
        void Handshake()
        {
            // The 2000 ms reach the end of the start-up period, and the address set goes out on
            // the following call.
            Send(2000);
            Assert.Equal("883001FF", Send(1));
            Reply("883002FF");
            Assert.Equal("88010001FF", Send(1));
            Reply("88010001FF");
        }

        /// <summary>
        /// Sends, answering each inquiry with an error, until a command goes out, and returns it
        /// still waiting for its reply; null when none goes out in 50 turns.
        /// </summary>
        string NextCommand()
        {
            // The second byte decides: 01 marks a command and 09 an inquiry. A command is returned
            // still pending, while an inquiry is ended with a syntax error reply, which ends a
            // message without a resend. Each turn advances only 1 ms, so the 50 turns stay far
            // below the 3000 ms reply timeout.
            for (int i = 0; i < 50; i++)
            {
                string message = Send(1);
                if (message != null && message.Substring(2, 2) == "01")
                    return message;
                if (message != null)
                    Reply("906002FF");
            }
            return null;
        }

        void Complete()
        {
            // A completion from address 1 ends the pending command, so the next message can go
            // out.
            Reply("9051FF");
        }

        [Fact]
        public void Handshake_WaitsTwoSecondsThenSetsAddressAndClearsInterface()
        {
            // 1999 + 1 brings the total to 2000 ms and still returns null. The address set goes
            // out on the call after that.
            Assert.Null(Send(1999));
            Assert.Null(Send(1));
            Assert.Equal("883001FF", Send(1));
            Assert.Null(Send(1));           // one message at a time
            Reply("883002FF");
            Assert.Equal("88010001FF", Send(1));
            Reply("88010001FF");
            // After the interface clear is echoed, the first inquiry asks for the focus mode.
            Assert.Equal("81090438FF", Send(1));

            // An address reply other than 02 is an error: the address set is not sent again.
            VISCA other = new VISCA(NewSharedData());
            other.messageToSend(2000);
            other.messageToSend(1);
            other.messageReceive(new byte[] { 0x88, 0x30, 0x03, 0xFF }, 4);
            Assert.Equal("88010001FF", ComPort.ToHexString(other.messageToSend(1)));
        }

        [Fact]
        public void FramingErrorsErrorRepliesAndTimeouts_EndTheMessageWithoutResend()
        {
            Send(2000);
            Assert.Equal("883001FF", Send(1));
            Reply("88308200FF");            // an inner byte with its top bit set
            Assert.Equal("88010001FF", Send(1));
            Reply("906141FF");              // error reply
            Assert.Equal("81090438FF", Send(1));
            // The 3000 ms reply timeout counts like the start-up wait: 2999 + 1 reaches it with
            // null and ends the focus mode inquiry. The next call moves on to the focus position
            // inquiry.
            Assert.Null(Send(2999));
            Assert.Null(Send(1));           // no reply in 3000 ms
            Assert.Equal("81090448FF", Send(1));
            Reply("105002FF");              // first byte without its top bit
            Assert.Equal("81090447FF", Send(1));
        }

        [Fact]
        public void Reply38_RestartsTheHandshake()
        {
            Handshake();
            Assert.Equal("81090438FF", Send(1));
            // After this reply, VISCA waits the full 2000 ms again before sending the address set.
            Reply("9038FF");
            Assert.Null(Send(1999));
            Assert.Null(Send(1));
            Assert.Equal("883001FF", Send(1));
        }

        [Fact]
        public void ZoomAndFocusSpeeds_AreEncoded_AndFocusInAutoSendsManualFirst()
        {
            Handshake();
            this[SharedData.ParamID.ZOOM_SPEED] = -3;
            // A zoom speed goes out as one byte: high nibble 2 for positive and 3 for negative,
            // low nibble the size minus 1, so -3 gives 32. A speed of 20 is capped to give 27,
            // which is size 8. Zero gives 00, which the device treats as a stop.
            Assert.Equal("8101040732FF", NextCommand());
            Complete();
            this[SharedData.ParamID.ZOOM_SPEED] = 20;
            Assert.Equal("8101040727FF", NextCommand());
            Complete();
            this[SharedData.ParamID.ZOOM_SPEED] = 0;
            Assert.Equal("8101040700FF", NextCommand());
            Complete();

            this[SharedData.ParamID.FOCUS_SPEED] = 5;
            // FOCUS_MODE is 0, not 3, because no inquiry has been answered. So the manual mode
            // command goes first and FOCUS_MODE_CMD records 3, and then speed 5 goes out as 24.
            Assert.Equal("8101043803FF", NextCommand());
            Assert.Equal(3, this[SharedData.ParamID.FOCUS_MODE_CMD]);
            Complete();
            Assert.Equal("8101040824FF", NextCommand());
            Complete();
            // Unchanged values send nothing: after the two commands, 50 more turns bring only
            // inquiries.
            Assert.Null(NextCommand());
        }

        [Fact]
        public void FocusModeCommand_ManualOnlyFor3()
        {
            Handshake();
            this[SharedData.ParamID.FOCUS_MODE_CMD] = 3;
            Assert.Equal("8101043803FF", NextCommand());
            Complete();
            this[SharedData.ParamID.FOCUS_MODE_CMD] = 2;
            Assert.Equal("8101043802FF", NextCommand());
        }

        [Fact]
        public void PanTiltAndLedSpeeds_AreClampedTo24_AndZeroSendsStop()
        {
            Handshake();
            this[SharedData.ParamID.TILT_SPEED] = -30;
            this[SharedData.ParamID.PAN_SPEED] = 5;
            // The bytes are pan speed, tilt speed, pan direction, tilt direction. Pan 5 goes right
            // as 05 with 02. Tilt -30 is capped at 24 (0x18) and goes down with 02.
            Assert.Equal("810106010518" + "0202FF", NextCommand());
            Complete();
            this[SharedData.ParamID.TILT_SPEED] = 7;
            this[SharedData.ParamID.PAN_SPEED] = -24;
            Assert.Equal("810106011807" + "0101FF", NextCommand());
            Complete();
            this[SharedData.ParamID.TILT_SPEED] = 0;
            this[SharedData.ParamID.PAN_SPEED] = 0;
            // Zero sends speeds 01 with directions 03, the stop form.
            Assert.Equal("810106010101" + "0303FF", NextCommand());
            Complete();

            // The LED controller at address 2: LED2 takes the pan bytes, LED1 the tilt bytes.
            this[SharedData.ParamID.LED1_SPEED] = 3;
            this[SharedData.ParamID.LED2_SPEED] = -4;
            // LED2 at -4 takes the pan place as 04 with direction 01, and LED1 at 3 takes the tilt
            // place as 03 with direction 01.
            Assert.Equal("820106010403" + "0101FF", NextCommand());
        }

        [Fact]
        public void Home_IsSentOnce_AndReArmedWhenItEnds()
        {
            Handshake();
            this[SharedData.ParamID.PARK] = 1;
            Assert.Equal("81010604FF", NextCommand());
            Complete();
            // Completion clears PARK, so each setting of PARK to 1 sends home only once.
            Assert.Equal(0, this[SharedData.ParamID.PARK]);

            // An error reply, or no reply in 3000 ms, ends it too, and the next request sends it.
            this[SharedData.ParamID.PARK] = 1;
            Assert.Equal("81010604FF", NextCommand());
            Reply("906141FF");
            Assert.Equal(0, this[SharedData.ParamID.PARK]);
            this[SharedData.ParamID.PARK] = 1;
            Assert.Equal("81010604FF", NextCommand());
            // Reaching 3000 ms without a reply ends the home command within this call and clears
            // PARK.
            Send(3000);
            Assert.Equal(0, this[SharedData.ParamID.PARK]);
            this[SharedData.ParamID.PARK] = 1;
            Assert.Equal("81010604FF", NextCommand());
        }

        [Fact]
        public void InitialInquiryReplies_AreDecodedIntoTheParameters()
        {
            Handshake();
            Assert.Equal("81090438FF", Send(1));
            Reply("905003FF");
            Assert.Equal(3, this[SharedData.ParamID.FOCUS_MODE]);

            Assert.Equal("81090448FF", Send(1));
            Reply("905001020304FF");
            // Each reply byte carries one nibble, most significant first, so 01 02 03 04 gives
            // 0x1234.
            Assert.Equal(0x1234, this[SharedData.ParamID.FOCUS_POS]);

            Assert.Equal("81090447FF", Send(1));
            Reply("9050040300" + "01FF");
            Assert.Equal(0x4301, this[SharedData.ParamID.ZOOM_POS]);

            // Five pan nibbles, then four tilt nibbles, each signed.
            Assert.Equal("81090612FF", Send(1));
            // The four tilt nibbles make 0xFFFE, which is -2 as a signed 16-bit value, and it goes
            // into ANGLE_POS1. The five pan nibbles make 0x00123, which goes into ANGLE_POS2.
            Reply("9050" + "0000010203" + "0F0F0F0E" + "FF");
            Assert.Equal(-2, this[SharedData.ParamID.ANGLE_POS1]);
            Assert.Equal(0x123, this[SharedData.ParamID.ANGLE_POS2]);

            Assert.Equal("82090612FF", Send(1));
            // A0 is the reply header from address 2. The pan nibbles 0xFFFFF are -1 as a signed
            // 20-bit value and go to LED2, and the tilt nibbles 0x03FF go to LED1.
            Reply("A050" + "0F0F0F0F0F" + "00030F0F" + "FF");
            Assert.Equal(0x3FF, this[SharedData.ParamID.LED1]);
            Assert.Equal(-1, this[SharedData.ParamID.LED2]);

            // Tilt motor: hall 677, speed -3, encoder -300, alarm bits 2 and 5 of byte 7.
            // Pan motor: hall 16, speed 100, encoder 1000, alarm bits 3 and 4 of byte 13.
            Assert.Equal("8109064AFF", Send(1));
            // For tilt, hall is 0x25 plus 128 times the low three bits of 0x6D (5), which gives
            // 677. The 11-bit speed is 0x7F above bits 3–6 of 0x6D (13), so 2045, which is -3 when
            // signed. The encoder is 0x54, then 0x7D, then the two low bits of 0x27, making
            // 0xFED4, which is -300 when signed. The rest of 0x27 holds the alarm bits.
            Reply("9050" + "256D7F547D27" + "102006680718" + "00FF");
            Assert.Equal(677, this[SharedData.ParamID.IR1]);
            Assert.Equal(-3, this[SharedData.ParamID.ANGLE_SPEED1]);
            Assert.Equal(-300, this[SharedData.ParamID.ENCODER1]);
            Assert.Equal(16, this[SharedData.ParamID.IR2]);
            Assert.Equal(100, this[SharedData.ParamID.ANGLE_SPEED2]);
            Assert.Equal(1000, this[SharedData.ParamID.ENCODER2]);
            Assert.Equal(1 | 64 | 16 | 32, this[SharedData.ParamID.STATUS_FLAGS]);
        }

        [Fact]
        public void ToHexString_WritesTwoUppercaseDigitsPerByte_UpToN()
        {
            Assert.Equal("81FF", ComPort.ToHexString(new byte[] { 0x81, 0xFF }));
            // The second argument limits how many bytes are written, so 0x55 is left out.
            Assert.Equal("0AB0", ComPort.ToHexString(new byte[] { 0x0A, 0xB0, 0x55 }, 2));
        }

        [Fact]
        public void LPFilter_ClosesAFractionKOfTheGapEachSample()
        {
            // With these arguments, each sample closes a tenth of the gap: 0 toward 10 gives 1.0,
            // then 1.0 + 0.9 = 1.9. Set moves the state to 5, so an input of 5 leaves nothing to
            // close. The 9 is the number of decimal places compared.
            SignalFilters.LPFilter filter = new SignalFilters.LPFilter(0, 0.01, 0.09);
            Assert.Equal(1.0, filter.Y(10), 9);
            Assert.Equal(1.9, filter.Y(10), 9);
            filter.Set(5);
            Assert.Equal(5.0, filter.Y(5), 9);
        }
    }
}
