/*
 * Holds the collections that the COMM thread and the GUI thread use to pass raw input strings,
 * integer parameter values and port status strings. The enums name parameter identifiers, focus
 * modes and status bits. As a struct, a copy holds the same collection references, and the fields
 * stay null until they are assigned.
 */
namespace LizardControl
{
	using System.Collections.Concurrent;

	/* Data shared between the COMM thread and the GUI thread */
    internal struct SharedData
    {
        /// <summary>
        /// The members take the values 0 to 24 in declaration order, so UPDATE_RATE is 0 and TEST2
        /// is 24.
        /// </summary>
        public enum ParamID
		{
            UPDATE_RATE,
            FOCUS_MODE_CMD,
            FOCUS_SPEED,
            ZOOM_SPEED,
            TILT_SPEED,
            PAN_SPEED,
            PARK,
            LED1_SPEED,
            LED2_SPEED,
            FOCUS_MODE,
            FOCUS_POS,
            ZOOM_POS,
            ANGLE_POS1,
            ANGLE_POS2,
            LED1,
            LED2,
            IR1,
            IR2,
            ANGLE_SPEED1,
            ANGLE_SPEED2,
            ENCODER1,
            ENCODER2,
            STATUS_FLAGS,
            TEST1,
            TEST2
        };

        public enum FocusModes
        {
            AUTO = 2,
            MANUAL = 3
        };

        /// <summary>
        /// Each flag is a single bit, so flags combine with OR and are tested with AND. For
        /// example, 0x44 means ENDSTOP_TILT_UP and VALID_POSITION_1.
        /// </summary>
        public enum StatusFlags
        {
            OVERCURRENT_MOTOR_1     = 0x01,
            OVERCURRENT_MOTOR_2     = 0x02,
            ENDSTOP_TILT_UP         = 0x04,
            ENDSTOP_TILT_DOWN       = 0x08,
            ENDSTOP_PAN_LEFT        = 0x10,
            ENDSTOP_PAN_RIGHT       = 0x20,
            VALID_POSITION_1        = 0x40,
            VALID_POSITION_2        = 0x80
        }

		/* Thread Safe Data */
        public ConcurrentQueue<string> rawInput;
        /// <summary>
        /// Maps integer keys to integer values and can be read and written from both threads
        /// without extra locking.
        /// </summary>
        public ConcurrentDictionary<int,int> param;
        public ConcurrentQueue<string> portStatus;
    }
}
