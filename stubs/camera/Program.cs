// A stand-in for the device that Lizard Control drives: the camera with its pan/tilt head at VISCA
// address 1 and the LED controller at address 2, on one serial line. It is not their firmware. It
// answers each message in the form that VISCA.cs decodes, and its positions move with the
// commanded speeds over time, so that the program's ComPort and VISCA code can run without the
// device.
//
// Usage: dotnet run --project stubs/camera -- PORT   (opened at 9600 8N1)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;

namespace CameraStandIn
{
    /// <summary>
    /// A position that moves with a signed rate, in units per second, and stops at its limits.
    /// </summary>
    class Axis
    {
        public double Position;
        public double Rate;
        readonly double min, max;

        public Axis(double min, double max, double start)
        {
            this.min = min;
            this.max = max;
            Position = start;
        }

        public void Advance(double seconds)
        {
            Position = Math.Clamp(Position + Rate * seconds, min, max);
        }

        public int Value { get { return (int)Position; } }
    }

    /// <summary>
    /// A pan/tilt drive (06 01 VV WW 0p 0t) with home (06 04) and its position inquiry (06 12).
    /// The camera's head is one; the LED controller answers the same messages with LED2 as pan and
    /// LED1 as tilt.
    /// </summary>
    class Head
    {
        public readonly Axis Pan, Tilt;
        readonly double unitsPerStep;

        public Head(Axis pan, Axis tilt, double unitsPerStep)
        {
            Pan = pan;
            Tilt = tilt;
            this.unitsPerStep = unitsPerStep;
        }

        // Pan direction 01 is left (down the scale) and 02 right; tilt 01 is up and 02 down; 03 stops.
        public void Drive(byte panSpeed, byte tiltSpeed, byte panDirection, byte tiltDirection)
        {
            Pan.Rate = Direction(panDirection, 0x02, 0x01) * panSpeed * unitsPerStep;
            Tilt.Rate = Direction(tiltDirection, 0x01, 0x02) * tiltSpeed * unitsPerStep;
        }

        public void Home()
        {
            Pan.Rate = Tilt.Rate = 0;
            Pan.Position = Tilt.Position = 0;
        }

        public IEnumerable<byte> Position()
        {
            return Device.Nibbles(Pan.Value, 5).Concat(Device.Nibbles(Tilt.Value, 4));
        }

        static int Direction(byte direction, byte up, byte down)
        {
            return direction == up ? 1 : direction == down ? -1 : 0;
        }
    }

    class Device
    {
        const double PanTiltUnitsPerStep = 200, LedUnitsPerStep = 20, LensUnitsPerStep = 1024;
        const byte Auto = 0x02, Manual = 0x03;

        readonly Axis zoom = new Axis(0, 0x4000, 0), focus = new Axis(0, 0xC000, 0x1000);
        readonly Head head = new Head(new Axis(-0x7FFFF, 0x7FFFF, 0), new Axis(-0x7FFF, 0x7FFF, 0), PanTiltUnitsPerStep);
        readonly Head leds = new Head(new Axis(0, 1023, 0), new Axis(0, 1023, 0), LedUnitsPerStep);
        byte focusMode = Auto;
        readonly Stopwatch clock = Stopwatch.StartNew();
        double lastSeconds;

        /// <summary>
        /// Takes one message, ending in 0xFF, and returns the replies to write back.
        /// </summary>
        public List<byte[]> Answer(byte[] m)
        {
            Advance();
            var replies = new List<byte[]>();
            if (m[0] == 0x88 && Is(m, 4, 0x30, 0x01))
                replies.Add(new byte[] { 0x88, 0x30, 0x02, 0xFF });    // one device took address 1
            else if (m[0] == 0x88 && Is(m, 5, 0x01, 0x00, 0x01))
                replies.Add(m);                                         // interface clear
            else if ((m[0] == 0x81 || m[0] == 0x82) && m.Length > 3)
            {
                int address = m[0] & 0x0F;
                byte y0 = (byte)(0x80 | address << 4);
                List<byte> data;
                if (m[1] == 0x01 && Command(address, m))
                {
                    replies.Add(new byte[] { y0, 0x41, 0xFF });
                    replies.Add(new byte[] { y0, 0x51, 0xFF });
                }
                else if (m[1] == 0x09 && (data = Inquiry(address, m)) != null)
                    replies.Add(new byte[] { y0, 0x50 }.Concat(data).Append((byte)0xFF).ToArray());
                else
                    replies.Add(new byte[] { y0, 0x60, 0x02, 0xFF });  // syntax error
            }
            return replies;
        }

        void Advance()
        {
            double now = clock.Elapsed.TotalSeconds, dt = now - lastSeconds;
            lastSeconds = now;
            foreach (Axis axis in new[] { zoom, focus, head.Pan, head.Tilt, leds.Pan, leds.Tilt })
                axis.Advance(dt);
        }

        bool Command(int address, byte[] m)
        {
            Head drive = address == 1 ? head : leds;
            if (Is(m, 9, 0x01, 0x06, 0x01))
                drive.Drive(m[4], m[5], m[6], m[7]);
            else if (Is(m, 5, 0x01, 0x06, 0x04))
                drive.Home();
            else if (address != 1)
                return false;
            else if (Is(m, 6, 0x01, 0x04, 0x07))
                zoom.Rate = LensRate(m[4]);
            else if (Is(m, 6, 0x01, 0x04, 0x08))
                focus.Rate = focusMode == Manual ? LensRate(m[4]) : 0;
            else if (Is(m, 6, 0x01, 0x04, 0x38) && (m[4] == Auto || m[4] == Manual))
            {
                focusMode = m[4];
                focus.Rate = 0;
            }
            else
                return false;
            return true;
        }

        List<byte> Inquiry(int address, byte[] m)
        {
            if (Is(m, 5, 0x09, 0x06, 0x12))
                return (address == 1 ? head : leds).Position().ToList();
            if (address != 1)
                return null;
            if (Is(m, 5, 0x09, 0x04, 0x38))
                return new List<byte> { focusMode };
            if (Is(m, 5, 0x09, 0x04, 0x48))
                return Nibbles(focus.Value, 4).ToList();
            if (Is(m, 5, 0x09, 0x04, 0x47))
                return Nibbles(zoom.Value, 4).ToList();
            if (Is(m, 5, 0x09, 0x06, 0x4A))
                return MotorData(head.Tilt).Concat(MotorData(head.Pan)).Append((byte)0).ToList();
            return null;
        }

        /// <summary>
        /// Six bytes of seven bits for one motor: a 10-bit hall sensor reading, which reads 512 at
        /// home, an 11-bit speed in units per 100 ms, and the position as a 16-bit encoder count.
        /// No alarm bits are set.
        /// </summary>
        static IEnumerable<byte> MotorData(Axis axis)
        {
            int hall = Math.Clamp(512 + axis.Value / 64, 0, 1023);
            int speed = (int)(axis.Rate / 10) & 0x7FF;
            int encoder = axis.Value & 0xFFFF;
            return new[] { hall & 0x7F, hall >> 7 | (speed & 0x0F) << 3, speed >> 4,
                           encoder & 0x7F, encoder >> 7 & 0x7F, encoder >> 14 }.Select(b => (byte)b);
        }

        static double LensRate(byte pq)
        {
            int p = (pq & 0x0F) + 1;
            return (pq & 0xF0) == 0x20 ? p * LensUnitsPerStep : (pq & 0xF0) == 0x30 ? -p * LensUnitsPerStep : 0;
        }

        /// <summary>
        /// The low 4·n bits of value, most significant nibble first, one nibble per byte.
        /// </summary>
        public static IEnumerable<byte> Nibbles(int value, int n)
        {
            return Enumerable.Range(0, n).Select(i => (byte)(value >> 4 * (n - 1 - i) & 0x0F));
        }

        /// <summary>
        /// True when the message has this length and its bytes after the header begin with body.
        /// </summary>
        static bool Is(byte[] m, int length, params byte[] body)
        {
            return m.Length == length && m.Skip(1).Take(body.Length).SequenceEqual(body);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            port.Open();
            var device = new Device();
            var message = new List<byte>();
            var buffer = new byte[64];
            while (true)
            {
                int n = port.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < n; i++)
                {
                    message.Add(buffer[i]);
                    if (buffer[i] != 0xFF)
                        continue;
                    foreach (byte[] reply in device.Answer(message.ToArray()))
                        port.Write(reply, 0, reply.Length);
                    message.Clear();
                }
            }
        }
    }
}
