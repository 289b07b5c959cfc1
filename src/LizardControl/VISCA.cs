/*
 * Drives a camera-style serial link over the VISCA byte protocol by keeping one reply-awaited
 * message in flight at a time. A caller calls messageToSend with the elapsed milliseconds to get
 * the next bytes to send, or null, and passes each reply to messageReceive. Each outgoing message
 * lives in a mailbox slot. One-shot requests go first, in slot order, and the rest come from a
 * two-tier round robin whose delegates compare SharedData parameters with cached values. Position
 * replies are written back into SharedData, and ChangeDetect ends repeated polling once readings
 * stop changing.
 */
using System;

namespace LizardControl
{
    internal class VISCA
    {
        /// <summary>
        /// Returns a msgBoxes index to transmit, or -1 when there is nothing to send. The command
        /// implementations also record the new value and prepare the packet as a side effect.
        /// </summary>
        private delegate int CheckForMessage();

        /// <summary>
        /// A mailbox slot holds one outgoing message and the flags that decide when it is eligible
        /// to be sent again.
        /// </summary>
        private struct MsgBox
        {
            /// <summary>
            /// Packet handed to the caller. It stays null for command slots until a Cmd method
            /// fills it, and StartTransmit skips a null packet.
            /// </summary>
            public byte[] message;
            /// <summary>
            /// One-shot request that is served ahead of both round robins. It is cleared only by
            /// messageCompleted, so it survives until a reply, an error or a timeout arrives.
            /// </summary>
            public bool bTxReq;
            /// <summary>
            /// While set, the slot is offered on every tier-2 turn with no time limit.
            /// </summary>
            public bool bRepeat;
            /// <summary>
            /// Countdown in ms after motion stops. The slot stays eligible while it is positive,
            /// and messageToSend lowers it each tick, possibly below zero.
            /// </summary>
            public int repeatTimer;
            /// <summary>
            /// Length in ms that Inquire loads into repeatTimer. reset sets 2000, pan/tilt speed
            /// changes set 3000 and a home request sets 20000.
            /// </summary>
            public int repeatTime;
        }

        /// <summary>
        /// The enum order is also the priority order for bTxReq requests in messageToSend, so
        /// SET_ADDR and IF_CLEAR go out before the inquiries after a reset.
        /// </summary>
        private enum MsgBoxNames : int { SET_ADDR, IF_CLEAR, CMD_FOCUS_MODE, INQ_FOCUS_MODE,
            CMD_FOCUS_SPEED, INQ_FOCUS_POS, CMD_ZOOM_SPEED, INQ_ZOOM_POS,
            CMD_PAN_TILT_SPEED, INQ_PAN_TILT_POSITION, CMD_PAN_TILT_HOME,
            CMD_LED_ADJUST, INQ_LED_ADJUST, INQ_PTC90DATA
        };

        private enum PanDirection : byte { LEFT = 0x01, RIGHT = 0x02, STOP = 0x03 };
        private enum TiltDirection : byte { UP = 0x01, DOWN = 0x02, STOP = 0x03 };

        /// <summary>
        /// Selects whether pan/tilt motion is followed by polling INQ_PTC90DATA or
        /// INQ_PAN_TILT_POSITION.
        /// </summary>
        private bool bReadPosFromPTC90DataMessage;

        private RoundRobin txSceduleTier_1;
        private RoundRobin txSceduleTier_2_1;
        private SharedData sharedData;

        /// <summary>
        /// Indexed by MsgBoxNames and sized from that enum in the constructor.
        /// </summary>
        private MsgBox[] msgBoxes;
        /// <summary>
        /// Slot whose reply is awaited, or null when the link is idle. While it is set,
        /// messageToSend starts nothing new.
        /// </summary>
        private uint? msgBoxInProgress = null;
        /// <summary>
        /// Milliseconds left before the message in progress times out. StartTransmit loads 3000.
        /// </summary>
        private int replyTimer;
        /// <summary>
        /// Quiet period after reset during which messageToSend only counts down and sends nothing.
        /// </summary>
        private int initPeriodTimer;

        /// <summary>
        /// Last values taken from SharedData, compared by the Cmd methods to detect a change. bHome
        /// is 1 while a home request is outstanding.
        /// </summary>
        private int zoom, focus, focus_mode, tilt, rotate, bHome, led1, led2;

        /// <summary>
        /// Packet templates. Some are rewritten in place by the encode methods, and messageToSend
        /// hands out these same arrays.
        /// </summary>
        private byte[]
            addrSet = { 0x88, 0x30, 0x01, 0xFF },
            ifClear = { 0x88, 0x01, 0x00, 0x01, 0xFF },
            str_CAM_Zoom_Var = { 0x81, 0x01, 0x04, 0x07, 0x00, 0xFF },

            str_CAM_Focus_Var = { 0x81, 0x01, 0x04, 0x08, 0x00, 0xFF },
            str_CAM_Focus_Auto_Focus = { 0x81, 0x01, 0x04, 0x38, 0x02, 0xFF },
            str_CAM_Focus_Manual_Focus = { 0x81, 0x01, 0x04, 0x38, 0x03, 0xFF },
            str_CAM_Focus_Mode_Inq = { 0x81, 0x09, 0x04, 0x38, 0xFF },
            str_CAM_Focus_Pos_Inq = { 0x81, 0x09, 0x04, 0x48, 0xFF },
            str_CAM_Zoom_Pos_Inq = { 0x81, 0x09, 0x04, 0x47, 0xFF },

            str_PanTilt_Speed = { 0x81, 0x01, 0x06, 0x01, /* Pan */ 0x00, /* Tilt speed */ 0x00, 0x00,
                                0x00, 0xFF },
            str_PanTilt_Pos_Inq =            { 0x81, 0x09, 0x06, 0x12,  0xFF },
            str_PanTilt_Home =               { 0x81, 0x01, 0x06, 0x04,  0xFF },

            str_PanTilt_Speed_As_LED = { 0x82, 0x01, 0x06, 0x01, /* Pan */ 0x00, /* Tilt speed */ 0x00, 0x00,
                                0x00, 0xFF },
            str_PanTilt_Pos_As_LED_Inq =     { 0x82, 0x09, 0x06, 0x12,  0xFF },
            str_PTC90Data_Inq =              { 0x81, 0x09, 0x06, 0x4A,  0xFF }
            ;

        /// <summary>
        /// One detector per polled quantity, so each inquiry's stop decision depends only on its
        /// own history.
        /// </summary>
        private ChangeDetect detectPTC90Data = new ChangeDetect();
        private ChangeDetect detectPanTiltPosition = new ChangeDetect();
        private ChangeDetect detectLedPosition = new ChangeDetect();
        private ChangeDetect detectFocusPosition = new ChangeDetect();
        private ChangeDetect detectZoomPosition = new ChangeDetect();


        /// <summary>
        /// reset must run before anything is sent so that the slots hold their startup requests.
        /// The RoundRobin objects only capture delegates, so building them afterwards is harmless.
        /// </summary>
        public VISCA(SharedData data)
        {
            sharedData = data;
            msgBoxes = new MsgBox[Enum.GetValues(typeof(MsgBoxNames)).Length];
            reset();
            // Tier 1 gives the whole tier-2 inquiry group a single turn alongside the six command
            // checks. Delegates that return -1 are skipped, so an idle group costs nothing.
            txSceduleTier_1 = new RoundRobin(new CheckForMessage[] { MsgFromTier_2_1,
                                                            CmdFocusMode,
                                                            CmdPanTiltSpeed, CmdZoomSpeed,
                                                            CmdFocusSpeed, CmdLedAdj, CmdOther } );

            txSceduleTier_2_1 = new RoundRobin(new CheckForMessage[] {  InqPanTiltPosition,
                                                                        InqZoomPos,  InqFocusMode,
                                                                        InqFocusPos, InqLedAdj,
                                                                        InqPTC90Data,
                                                                       } );

        }

        /// <summary>
        /// Sets every slot back to idle, then queues SET_ADDR, IF_CLEAR and all six inquiries as
        /// one-shot requests. They go out one per exchange after the 2000 ms quiet period. The
        /// cached Cmd values are left untouched.
        /// </summary>
        public void reset()
        {
            for(int i = 0; i < msgBoxes.Length; i++)
            {
                msgBoxes[i].message = null;
                msgBoxes[i].bTxReq = false;
                msgBoxes[i].bRepeat = false;
                msgBoxes[i].repeatTimer = 0;
                msgBoxes[i].repeatTime = 2000;
            }
            msgBoxes[(int)MsgBoxNames.SET_ADDR].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.SET_ADDR].message = addrSet;

            msgBoxes[(int)MsgBoxNames.IF_CLEAR].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.IF_CLEAR].message = ifClear;

            msgBoxes[(int)MsgBoxNames.INQ_FOCUS_MODE].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_FOCUS_MODE].message = str_CAM_Focus_Mode_Inq;

            msgBoxes[(int)MsgBoxNames.INQ_FOCUS_POS].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_FOCUS_POS].message = str_CAM_Focus_Pos_Inq;

            msgBoxes[(int)MsgBoxNames.INQ_ZOOM_POS].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_ZOOM_POS].message = str_CAM_Zoom_Pos_Inq;

            msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION].message = str_PanTilt_Pos_Inq;

            msgBoxes[(int)MsgBoxNames.INQ_LED_ADJUST].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_LED_ADJUST].message = str_PanTilt_Pos_As_LED_Inq;

            msgBoxes[(int)MsgBoxNames.INQ_PTC90DATA].bTxReq = true;
            msgBoxes[(int)MsgBoxNames.INQ_PTC90DATA].message = str_PTC90Data_Inq;


            // No transmission happens until messageToSend has been handed a total of 2000 ms.
            initPeriodTimer = 2000;
            replyTimer = 0;
            msgBoxInProgress = null;

        }

        /// <summary>
        /// Frees the link for the next message. It runs after success, after an error and after a
        /// timeout, so a failed one-shot request is not retried.
        /// </summary>
        private void messageCompleted()
        {
            if(msgBoxInProgress != null)
                msgBoxes[msgBoxInProgress.Value].bTxReq = false;
            // Home ends here by its completion, an error or a timeout, and each re-arms it.
            if(msgBoxInProgress == (uint)MsgBoxNames.CMD_PAN_TILT_HOME)
                bHome = sharedData.param[(int)SharedData.ParamID.PARK] = 0;
            replyTimer = 0;
            msgBoxInProgress = null;
        }

        /// <summary>
        /// An error reply has the same effect as success: the slot's request is dropped and the
        /// link is freed.
        /// </summary>
        private void messageError()
        {
            messageCompleted();
        }

        /// <summary>
        /// A timeout also ends the exchange exactly like a completion.
        /// </summary>
        private void messageTimeout()
        {
            messageCompleted();
        }


        /// <summary>
        /// Checks the frame's framing, then dispatches on the header. The 0x88 header is accepted
        /// only as the reply to SET_ADDR or IF_CLEAR. For destination 0, buffer[1] selects the
        /// reply type, and the shape of that reply must match the slot in progress. Frames for any
        /// other destination are ignored.
        /// </summary>
        public void messageReceive(byte[] buffer, int nBytes)
        {
            byte check = 0;
            int i;

            // ORs every byte between the first and the last, so a single middle byte with its top
            // bit set fails the check below.
            for (i = 1; i < nBytes - 1; i++)
            {
                check |= buffer[i];
            }

            // check first and last byte of message
            if ((buffer[0] & 0x80) != 0x80 || (check & 0x80) != 0 || buffer[nBytes - 1] != 0xFF)
            {
                messageError();
                return;
            }

            UInt32 header = buffer[0];
            // The low three bits of the header. Only 0 is handled, apart from the special header
            // 0x88.
            UInt32 destination = header & 0x07;

            if (header == 0x88)
            {
                if (buffer[1] == 0x30 && nBytes == 4)
                {
                    byte cmd = buffer[2];
                    // The address reply completes only while SET_ADDR is in flight and its third
                    // byte equals 0x02. Anything else counts as an error.
                    if (msgBoxInProgress != null && msgBoxInProgress == (int)MsgBoxNames.SET_ADDR)
                    {
                        if (cmd == 0x02)
                            messageCompleted();
                        else
                            messageError();
                    }
                    else
                        messageError();
                }
                else if (buffer[1] == 0x01 && buffer[2] == 0x00 && buffer[3] == 0x01 && nBytes == 5)
                {
                    if (msgBoxInProgress != null && msgBoxInProgress == (int)MsgBoxNames.IF_CLEAR)
                    {
                        messageCompleted();
                    }
                    else
                        messageError();
                }
                else
                {
                    messageError();
                }
            }
            else if (destination == 0)
            {

                // A three-byte reply with buffer[1] equal to 0x38 restarts everything through
                // reset, including the quiet period. A three-byte 0x4_ reply changes nothing, so
                // the message stays in progress and its reply timer keeps running.
                if (buffer[1] == 0x38 && nBytes == 3)
                {
                    reset();
                }
                else if ((buffer[1] & 0xF0) == 0x40 && nBytes == 3)
                {
                }
                else if ((buffer[1] & 0xF0) == 0x50)
                {
                    // A 0x5_ reply carrying no data completes a command slot. A reply with data is
                    // decoded by the matching inquiry. Any mismatch leaves ok false and goes
                    // through messageError.
                    bool ok = false;

                    if (nBytes == 3)
                    {
                        if( msgBoxInProgress != null)
                            switch (msgBoxInProgress.Value)
                            {
                                case (uint)MsgBoxNames.CMD_FOCUS_MODE: ok = true; break;
                                case (uint)MsgBoxNames.CMD_FOCUS_SPEED: ok = true; break;
                                case (uint)MsgBoxNames.CMD_PAN_TILT_SPEED: ok = true; break;
                                case (uint)MsgBoxNames.CMD_ZOOM_SPEED: ok = true; break;
                                case (uint)MsgBoxNames.CMD_LED_ADJUST: ok = true; break;
                                // A home request ends when its reply arrives, which clears the
                                // flag that blocks a resend.
                                case (uint)MsgBoxNames.CMD_PAN_TILT_HOME:
                                    // Clearing PARK together with bHome re-arms CmdOther, so
                                    // the next nonzero PARK sends home again.
                                    bHome = sharedData.param[(int)SharedData.ParamID.PARK] = 0; // make sure it's cleared
                                    ok = true;
                                    break;
                            }
                    }
                    else
                    {
                        // Each decoder checks the reply's exact length and nibble format and
                        // returns false to reject it.
                        if (msgBoxInProgress != null)
                            switch (msgBoxInProgress.Value)
                            {
                                case (uint)MsgBoxNames.INQ_FOCUS_MODE: ok = decodeInqFocusMode(buffer, nBytes);  break;
                                case (uint)MsgBoxNames.INQ_FOCUS_POS: ok = decodeInqFocusPos(buffer, nBytes); break;
                                case (uint)MsgBoxNames.INQ_ZOOM_POS: ok = decodeInqZoomPos(buffer, nBytes); break;
                                case (uint)MsgBoxNames.INQ_PAN_TILT_POSITION: ok = decodeInqPanTiltPos(buffer, nBytes);
                                    break;
                                case (uint)MsgBoxNames.INQ_LED_ADJUST: ok = decodeInqLedAdjust(buffer, nBytes); break;
                                case (uint)MsgBoxNames.INQ_PTC90DATA: ok = decodePTC90testData(buffer, nBytes); break;
                            } 
                    }
                    if(ok)
                     messageCompleted();
                  else
                     messageError();

                }
                else if ((buffer[1] & 0xF0) == 0x60)
                {
                    // A 0x6_ reply ends the exchange through messageError.
                    messageError();
                }
            }

        }

        /// <summary>
        /// Called periodically with the elapsed time. It ages the repeat timers, then either waits
        /// out the quiet period, waits for the reply in progress, or picks a new message. It
        /// returns null whenever nothing is started on this call.
        /// </summary>
        public byte[] messageToSend(int dt_ms)
        {
            byte[] ret = null;

            // Repeat timers age even while a message is in flight, so a slot's linger period is
            // measured in wall time.
            for (int i = 0; i < msgBoxes.Length; i++)
            {
                if (msgBoxes[i].repeatTimer > 0)
                    msgBoxes[i].repeatTimer -= dt_ms;
            }

            if (initPeriodTimer > 0)
            {
                initPeriodTimer -= dt_ms;
            }
            else if (msgBoxInProgress != null)
            {
                // The timeout fires on the call that takes replyTimer from positive to zero or
                // below. For example, 3000 ms consumed in steps of 1000 times out on the third
                // call.
                if (replyTimer > 0)
                {
                    replyTimer -= dt_ms;
                    if (replyTimer <= 0)
                        messageTimeout();
                }
            }
            else
            {
                // The first slot in enum order with a pending one-shot request wins. If its packet
                // is null, StartTransmit leaves msgBoxInProgress null and the round robin gets
                // this turn.
                for (uint i = 0; i < msgBoxes.Length; i++)
                    if (msgBoxes[i].bTxReq)
                    {
                        ret = StartTransmit((int)i);
                        break;
                    }
                // Reaching this line means no one-shot request was started, so tier 1 may pick a
                // command or an inquiry. A -1 from GetNext makes StartTransmit return null.
                if (msgBoxInProgress == null)
                    ret = StartTransmit(txSceduleTier_1.GetNext());
            }
            return ret;
        }

        /// <summary>
        /// Marks the slot as in progress and starts the 3000 ms reply timer. An out-of-range index,
        /// including -1, or a slot without a packet starts nothing.
        /// </summary>
        byte[] StartTransmit(int i)
        {
            byte[] ret = null;
            if (i >= 0 && i < msgBoxes.Length && msgBoxes[i].message != null)
            {
                msgBoxInProgress = (uint)i;
                replyTimer = 3000;
                ret = msgBoxes[i].message;
            }
            return ret;
        }

        /// <summary>
        /// Offers the tier-2 inquiries as one tier-1 entry, so each tier-1 turn polls at most one
        /// of them.
        /// </summary>
        int MsgFromTier_2_1()
        {
            return txSceduleTier_2_1.GetNext();
        }


        /// <summary>
        /// A slot is eligible while it has a one-shot request, is repeating, or still has linger
        /// time left. Otherwise it returns -1 so that RoundRobin moves on.
        /// </summary>
        int MsgBoxIndx_If_TxRequested(int msgBoxIndex)
        {
            if (msgBoxes[msgBoxIndex].bTxReq || msgBoxes[msgBoxIndex].bRepeat || (msgBoxes[msgBoxIndex].repeatTimer > 0))
                return msgBoxIndex;
            return -1;
        }

        int InqPanTiltPosition()
        {
            // Exposes the pan/tilt inquiry's remaining linger time through TEST1.
            sharedData.param[(int)SharedData.ParamID.TEST1] = msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION].repeatTimer;
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_PAN_TILT_POSITION);
        }

        int InqLedAdj()
        {
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_LED_ADJUST);
        }

        int InqZoomPos()
        {
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_ZOOM_POS);
        }

        int InqFocusMode()
        {
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_FOCUS_MODE);
        }

        int InqFocusPos()
        {
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_FOCUS_POS);
        }

        int InqPTC90Data()
        {
            // A nonzero UPDATE_RATE forces PTC90 data polling on every tier-2 turn, regardless of
            // its repeat state.
            if(sharedData.param[(int)SharedData.ParamID.UPDATE_RATE] != 0)
                return (int)MsgBoxNames.INQ_PTC90DATA;
            return MsgBoxIndx_If_TxRequested((int)MsgBoxNames.INQ_PTC90DATA);
        }

        /// <summary>
        /// bFinish false means the quantity is still moving, so the slot polls continuously.
        /// bFinish true switches to a linger of repeatTime ms, which ends early once ChangeDetect
        /// sees the value settle.
        /// </summary>
        private void Inquire(int msgBoxIndex, bool bFinish)
        {
            
            if (!bFinish) // keep on inquiring until
                msgBoxes[msgBoxIndex].bRepeat = true;
            else
            {
                msgBoxes[msgBoxIndex].bRepeat = false;
                msgBoxes[msgBoxIndex].repeatTimer = msgBoxes[msgBoxIndex].repeatTime;
            }
        }

        /// <summary>
        /// Sends a new pan/tilt speed only when either SharedData speed has changed since the last
        /// send. When both are zero, position polling switches to a 3000 ms linger so that the
        /// final position is still read.
        /// </summary>
        int CmdPanTiltSpeed()
        {
            int ret = -1;
            int i = sharedData.param[(int)SharedData.ParamID.TILT_SPEED], j = sharedData.param[(int)SharedData.ParamID.PAN_SPEED];

            if (tilt != i || rotate != j)
            {
                tilt = i;
                rotate = j;

                // The encoding takes the pan speed first, then the tilt speed.
                encode_Cmd_PanTiltSpeed(str_PanTilt_Speed, rotate, tilt);
                msgBoxes[(int)MsgBoxNames.CMD_PAN_TILT_SPEED].message = str_PanTilt_Speed;
                ret = (int)MsgBoxNames.CMD_PAN_TILT_SPEED;
                // repeatTime is set before Inquire so that a stop loads the 3000 ms linger rather
                // than the 20000 ms used after a home request.
                if(bReadPosFromPTC90DataMessage)
                {
                    msgBoxes[(int)MsgBoxNames.INQ_PTC90DATA].repeatTime = 3000;
                    Inquire((int)MsgBoxNames.INQ_PTC90DATA, tilt == 0 && rotate == 0);
                } else
                {
                    msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION].repeatTime = 3000;
                    Inquire((int)MsgBoxNames.INQ_PAN_TILT_POSITION, tilt == 0 && rotate == 0);
                }
                
            }
            return ret;
        }

        /// <summary>
        /// Same change-and-poll pattern as CmdPanTiltSpeed, but it uses the second template and the
        /// INQ_LED_ADJUST slot. LED2 takes the pan position and LED1 the tilt position.
        /// </summary>
        int CmdLedAdj()
        {
            int ret = -1;
            int i = sharedData.param[(int)SharedData.ParamID.LED1_SPEED], j = sharedData.param[(int)SharedData.ParamID.LED2_SPEED];

            if (led1 != i || led2 != j)
            {
                led1 = i;
                led2 = j;

                encode_Cmd_PanTiltSpeed(str_PanTilt_Speed_As_LED, led2, led1);
                msgBoxes[(int)MsgBoxNames.CMD_LED_ADJUST].message = str_PanTilt_Speed_As_LED;
                ret = (int)MsgBoxNames.CMD_LED_ADJUST;

                Inquire((int)MsgBoxNames.INQ_LED_ADJUST, led1 == 0 && led2 == 0);
            }
            return ret;
        }

        /// <summary>
        /// Sends a zoom speed when ZOOM_SPEED changes. A nonzero speed keeps zoom position polling
        /// running, and zero starts its linger.
        /// </summary>
        int CmdZoomSpeed()
        {
            
            int ret = -1;
            int i = sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED];
            

            if (zoom != i)
            {
                zoom = i;

                encode_Cmd_ZoomSpeed(str_CAM_Zoom_Var, zoom);
                msgBoxes[(int)MsgBoxNames.CMD_ZOOM_SPEED].message = str_CAM_Zoom_Var;
                ret = (int)MsgBoxNames.CMD_ZOOM_SPEED;

                Inquire((int)MsgBoxNames.INQ_ZOOM_POS, zoom == 0);
            }
            return ret;
            
        }

        /// <summary>
        /// Sends one of the two fixed focus-mode packets when FOCUS_MODE_CMD changes, then polls
        /// the focus mode for one linger period.
        /// </summary>
        int CmdFocusMode()
        {
            int ret = -1;
            int i = sharedData.param[(int)SharedData.ParamID.FOCUS_MODE_CMD];

            if (focus_mode != i)
            {
                focus_mode = i;
                // Only MANUAL selects manual focus. Every other value selects auto.
                if (focus_mode == (int)SharedData.FocusModes.MANUAL)
                {
                    msgBoxes[(int)MsgBoxNames.CMD_FOCUS_MODE].message = str_CAM_Focus_Manual_Focus;
                }
                else
                {
                    msgBoxes[(int)MsgBoxNames.CMD_FOCUS_MODE].message = str_CAM_Focus_Auto_Focus;
                }
                ret = (int)MsgBoxNames.CMD_FOCUS_MODE;

                Inquire((int)MsgBoxNames.INQ_FOCUS_MODE, true);
            }
            return ret;
        }

        /// <summary>
        /// A focus speed can only be sent in manual focus. When the cached mode is not MANUAL, this
        /// turn sends manual mode instead and leaves focus unchanged. The speed difference is still
        /// there, so it is sent on a later turn.
        /// </summary>
        int CmdFocusSpeed()
        {
            int ret = -1;
            int i = sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED];

            if (focus != i)
            {
                if (focus_mode != (int)SharedData.FocusModes.MANUAL)
                {
                    // Writing the mode back to FOCUS_MODE_CMD keeps CmdFocusMode from seeing a
                    // change and sending the same packet again.
                    focus_mode = (int)SharedData.FocusModes.MANUAL; sharedData.param[(int)SharedData.ParamID.FOCUS_MODE_CMD] = focus_mode;
                    msgBoxes[(int)MsgBoxNames.CMD_FOCUS_MODE].message = str_CAM_Focus_Manual_Focus;
                    ret = (int)MsgBoxNames.CMD_FOCUS_MODE;
                    Inquire((int)MsgBoxNames.INQ_FOCUS_MODE, true);
                }
                else
                {
                    focus = i;
                    encode_Cmd_FocusSpeed(str_CAM_Focus_Var, focus);
                    msgBoxes[(int)MsgBoxNames.CMD_FOCUS_SPEED].message = str_CAM_Focus_Var;
                    ret = (int)MsgBoxNames.CMD_FOCUS_SPEED; 

                    Inquire((int)MsgBoxNames.INQ_FOCUS_POS, focus == 0);
                }
            }
            return ret;
        }


        /// <summary>
        /// Handles requests that are not speeds. At present that is only the home request triggered
        /// by a nonzero PARK.
        /// </summary>
        int CmdOther()
        {
            int ret = -1;

            int i = sharedData.param[(int)SharedData.ParamID.PARK];
            // Home is sent once per request. bHome blocks a resend until its completion, an error
            // or a timeout clears both it and PARK.
            if (i != 0 && bHome == 0)
            {   // pan/tilt home
                bHome = 1;
                msgBoxes[(int)MsgBoxNames.CMD_PAN_TILT_HOME].message = str_PanTilt_Home;
                ret = (int)MsgBoxNames.CMD_PAN_TILT_HOME;

                if (bReadPosFromPTC90DataMessage)
                {
                    // A home move can take a long time, so the position linger is stretched to
                    // 20000 ms. It stays that length until the next speed change sets it back to
                    // 3000.
                    msgBoxes[(int)MsgBoxNames.INQ_PTC90DATA].repeatTime = 20000;
                    Inquire((int)MsgBoxNames.INQ_PTC90DATA, true);
                    // Clearing the history prevents readings taken before the move from counting
                    // as settled.
                    detectPTC90Data.Reset();
                }
                else
                {
                    msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION].repeatTime = 20000;
                    Inquire((int)MsgBoxNames.INQ_PAN_TILT_POSITION, true);
                    detectPanTiltPosition.Reset();
                }
            }
            return ret;
        }

        /// <summary>
        /// Puts a speed into byte 4. Zero gives 0. Otherwise the magnitude is capped at 8, one is
        /// subtracted, and the result is ORed with 0x20 for positive or 0x30 for negative. For
        /// example, -3 gives 0x32 and +10 gives 0x27.
        /// </summary>
        private void encode_Cmd_ZoomSpeed(byte[] packet, int zoomSpeed)
        {
            Byte zoomByte;

            if (zoomSpeed < 0)
            {
                // Operator precedence makes this (Math.Min(...) - 1) | 0x30.
                zoomByte = (byte)( Math.Min(-zoomSpeed, 8) - 1 | 0x30 );
            } else if(zoomSpeed == 0)
            {
                zoomByte = 0;
            } else
            {
                zoomByte = (byte)(Math.Min(+zoomSpeed, 8) - 1 | 0x20);
            }
            packet[4] = zoomByte;
 
        }

        /// <summary>
        /// Uses the same mapping as encode_Cmd_ZoomSpeed: 0 for zero, and otherwise the capped
        /// magnitude minus one with 0x20 or 0x30 by sign.
        /// </summary>
        private void encode_Cmd_FocusSpeed(byte[] packet, int focusSpeed)
        {
            Byte focusByte;

            if (focusSpeed < 0)
            {
                focusByte = (byte)(Math.Min(-focusSpeed, 8) - 1 | 0x30);
            }
            else if (focusSpeed == 0)
            {
                focusByte = 0;
            }
            else
            {
                focusByte = (byte)(Math.Min(+focusSpeed, 8) - 1 | 0x20);
            }
            packet[4] = focusByte;

        }

        /// <summary>
        /// Writes the pan speed, tilt speed, pan direction and tilt direction into bytes 4 to 7.
        /// Each magnitude is capped at 24 and each sign picks the direction. For example, pan -30
        /// with tilt 5 gives 24, 5, LEFT and UP.
        /// </summary>
        private void encode_Cmd_PanTiltSpeed(byte[] packet, int panSpeed, int tiltSpeed)
        {
            Byte panByte, tiltByte;
            PanDirection panDirection;
            TiltDirection tiltDirection;

            if (panSpeed < 0)
            {
                panByte = (Byte)Math.Min(-panSpeed, 24);
                panDirection = PanDirection.LEFT;
            }
            else if (panSpeed == 0)
            {
                // A stopped axis still carries speed 1, paired with STOP as its direction.
                panByte = 0x01;
                panDirection = PanDirection.STOP;
            }
            else
            {
                panByte = (Byte)Math.Min(+panSpeed, 24);
                panDirection = PanDirection.RIGHT;
            }

            if (tiltSpeed < 0)
            {
                tiltByte = (Byte)Math.Min(-tiltSpeed, 24);
                tiltDirection = TiltDirection.DOWN;
            }
            else if (tiltSpeed == 0)
            {
                tiltByte = 0x01;
                tiltDirection = TiltDirection.STOP;
            }
            else
            {
                tiltByte = (Byte)Math.Min(+tiltSpeed, 24);
                tiltDirection = TiltDirection.UP;
            }

            packet[4] = panByte;
            packet[5] = tiltByte;
            packet[6] = (byte)panDirection;
            packet[7] = (byte)tiltDirection;
        }

        /// <summary>
        /// Joins four bytes that each carry one nibble into an unsigned 16-bit value, most
        /// significant first. If any byte has a bit set above its low nibble, it returns null. For
        /// example, 0x01 0x02 0x03 0x04 gives 0x1234.
        /// </summary>
        UInt32? getUint16(byte[] buffer, int offs)
        {
            UInt32? val = null;

            UInt32 b0 = buffer[offs + 0], b1 = buffer[offs + 1], b2 = buffer[offs + 2], b3 = buffer[offs + 3];

            if (( (b0 | b1 | b2 | b3) & 0xF0) == 0)
                val = (b0 << 12) + (b1 << 8) + (b2 << 4) + b3;
            return val;
        }

        /// <summary>
        /// Works like getUint16 but treats bit 15 as a sign.
        /// </summary>
        int? getInt16(byte[] buffer, int offs)
        {
            int? val = null;

            int
                b0 = buffer[offs + 0],
                b1 = buffer[offs + 1],
                b2 = buffer[offs + 2],
                b3 = buffer[offs + 3];

            if (((b0 | b1 | b2 | b3) & 0xF0) == 0)
            {
                // A set top nibble bit fills bits 16 and up, sign-extending the value. For
                // example, four 0x0F nibbles give -1.
                int sign = (b0 & 0x08) != 0 ? (~0) << 16 : 0;
                val = sign | (b0 << 12) | (b1 << 8) | (b2 << 4) | b3;
            }
            return val;
        }

        /// <summary>
        /// Joins five nibbles into a signed 20-bit value. For example, 0F 0F 0F 0F 0E gives
        /// 0xFFFFE, which sign-extends to -2.
        /// </summary>
        int? getInt20(byte[] buffer, int offs)
        {
            int? val = null;

            int b0 = buffer[offs + 0], b1 = buffer[offs + 1], b2 = buffer[offs + 2], b3 = buffer[offs + 3], b4 = buffer[offs + 4];

            if (((b0 | b1 | b2 | b3 | b4) & 0xF0) == 0)
            {
                int sign = (b0 & 0x08) != 0 ? (~0) << 20 : 0;
                val = sign | (b0 << 16) | (b1 << 12) | (b2 << 8) | (b3 << 4) | b4;
            }
            return val;
        }

        /// <summary>
        /// Accepts only a four-byte reply and stores its third byte as the current focus mode.
        /// </summary>
        private bool decodeInqFocusMode(byte[] buffer, int nBytes)
        {
           bool ret = false;
            if (nBytes == 4)
            {
                sharedData.param[(int)SharedData.ParamID.FOCUS_MODE] = buffer[2];
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Seven bytes: two leading bytes, four position nibbles, then the terminator.
        /// </summary>
        private bool decodeInqFocusPos(byte[] buffer, int nBytes) // "Focus position inquiry command"
        {
            bool ret = false;

            uint? focusPos;

            if (nBytes == 7)
            {
                focusPos = getUint16(buffer, 2);
                if (focusPos != null)
                {
                    sharedData.param[(int)SharedData.ParamID.FOCUS_POS] = (int)focusPos.Value;
                    ret = true;
                    detectFocusPosition.StopInqWhenNoChange(ref msgBoxes[(int)MsgBoxNames.INQ_FOCUS_POS], (int)focusPos.Value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same layout as the focus position reply. The zoom position is stored, and zoom polling
        /// can stop once it holds steady.
        /// </summary>
        private bool decodeInqZoomPos(byte[] buffer, int nBytes)
        {
            bool ret = false;

            uint? zoomPos;

            if (nBytes == 7)
            {
                zoomPos = getUint16(buffer, 2);
                if (zoomPos != null)
                {
                    sharedData.param[(int)SharedData.ParamID.ZOOM_POS] = (int)zoomPos.Value;
                    ret = true;
                    detectZoomPosition.StopInqWhenNoChange(ref msgBoxes[(int)MsgBoxNames.INQ_ZOOM_POS], (int)zoomPos.Value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Twelve bytes: five pan nibbles at offset 2 and four tilt nibbles at offset 7. ANGLE_POS1
        /// takes the tilt and ANGLE_POS2 the pan.
        /// </summary>
        private bool decodeInqPanTiltPos(byte[] buffer, int nBytes)
        {
            bool ret = false;

            int? panPos = null, tiltPos = null;

            if (nBytes == 12)
            {
                panPos = getInt20(buffer, 2);
                tiltPos = getInt16(buffer, 7);
                if (panPos != null && tiltPos != null)
                {
                    sharedData.param[(int)SharedData.ParamID.ANGLE_POS1] = tiltPos.Value;
                    sharedData.param[(int)SharedData.ParamID.ANGLE_POS2] = panPos.Value;
                    ret = true;
                    // The change key packs the low 16 bits of the pan into the lower half and the
                    // tilt into the upper half, so a move on either axis resets the stillness
                    // check.
                    detectPanTiltPosition.StopInqWhenNoChange(ref msgBoxes[(int)MsgBoxNames.INQ_PAN_TILT_POSITION], panPos.Value & 0xFFFF | (tiltPos.Value << 16));

                }
            }
            return ret;
        }

        /// <summary>
        /// Decodes the same twelve-byte layout as the pan/tilt position reply into LED1 and LED2,
        /// mirroring the argument order that CmdLedAdj sends.
        /// </summary>
        private bool decodeInqLedAdjust(byte[] buffer, int nBytes) // "Pan and tilt adjust inquiry command"
        {
            bool ret = false;

            int? panPos = null, tiltPos = null;
 
            if (nBytes == 12)
            {
                panPos = getInt20(buffer, 2);
                tiltPos = getInt16(buffer, 7);
                if (panPos != null && tiltPos != null)
                {
                    sharedData.param[(int)SharedData.ParamID.LED1] = tiltPos.Value;
                    sharedData.param[(int)SharedData.ParamID.LED2] = panPos.Value;
                    ret = true;
                    detectLedPosition.StopInqWhenNoChange(ref msgBoxes[(int)MsgBoxNames.INQ_LED_ADJUST], panPos.Value & 0xFFFF | (tiltPos.Value << 16));
                }
            }
            return ret;
        }

        /// <summary>
        /// Unpacks two identical six-byte groups, at bytes 2 to 7 and 8 to 13, each into a 10-bit
        /// value, a signed 11-bit value, a signed 16-bit value and four flag bits. The flags of
        /// both groups are merged into STATUS_FLAGS.
        /// </summary>
        private bool decodePTC90testData(byte[] buffer, int nBytes)
        {
            bool ret = false;
            UInt32 vpPanPos, vpTiltPos, vcPanPos, vcTiltPos, alarm = 0;
            if (nBytes == 16)
            {
                ret = true;
                // Takes the low 7 bits from buffer[2] and bits 7 to 9 from the low three bits of
                // buffer[3]. For example, 0x05 and 0x10 give 0x290.
                vpPanPos = (UInt32)buffer[3] << 7 & 0x380U | buffer[2];
                sharedData.param[(int)SharedData.ParamID.IR1] = (int)vpPanPos;

                // Eleven bits: the top four bits of buffer[3]'s seven-bit payload form the low
                // nibble, and buffer[4] supplies bits 4 to 10. Bit 10 is the sign.
                vpPanPos = (UInt32)buffer[4] << 4  & 0x7F0U | 
                     ((UInt32)buffer[3] >> 3  & 0x0F);
                if ((vpPanPos & 0x400) == 0x400) //  2s complement sign bit
                    vpPanPos |= 0xFFFFF800U;
                sharedData.param[(int)SharedData.ParamID.ANGLE_SPEED1] = (int)vpPanPos;

                // Sixteen bits, built from seven bits of buffer[5], seven of buffer[6] and the low
                // two of buffer[7]. Bit 15 is the sign.
                vpTiltPos = (UInt32)buffer[7] << 14 & 0xC000U | (UInt32)buffer[6] << 7 & 0x3F80U | buffer[5] & 0x7FU;
                if ((vpTiltPos & 0x8000) == 0x8000) //  2s complement sign bit
                    vpTiltPos |= 0xFFFF0000U;
                sharedData.param[(int)SharedData.ParamID.ENCODER1] = (int)vpTiltPos;

                // Bits 2 to 5 of buffer[7] map to alarm bits 1, 4, 8 and 64. The second group's
                // byte maps to 2, 16, 32 and 128, so each group's flags stay distinct.
                if ((buffer[7] & 0x04) != 0)
                    alarm |= 1;
                if ((buffer[7] & 0x08) != 0)
                    alarm |= 4;
                if ((buffer[7] & 0x10) != 0)
                    alarm |= 8;
                if ((buffer[7] & 0x20) != 0)
                    alarm |= 64;

                // The second group repeats the first group's bit layout, shifted by six bytes.
                vcPanPos = (UInt32)buffer[9] << 7 & 0x380U | buffer[8];
                sharedData.param[(int)SharedData.ParamID.IR2] = (int)vcPanPos;

                vcPanPos = (UInt32)buffer[10] << 4  & 0x7F0U | 
                     ((UInt32)buffer[9] >> 3  & 0x0F);
                if ((vcPanPos & 0x400) == 0x400) //  2s complement sign bit
                    vcPanPos |= 0xFFFFF800U;
                sharedData.param[(int)SharedData.ParamID.ANGLE_SPEED2] = (int)vcPanPos;

                vcTiltPos = (UInt32)buffer[13] << 14 & 0xC000U | (UInt32)buffer[12] << 7 & 0x3F80U | buffer[11] & 0x7FU;
                if ((vcTiltPos & 0x8000) == 0x8000) //  2s complement sign bit
                    vcTiltPos |= 0xFFFF0000U;
                sharedData.param[(int)SharedData.ParamID.ENCODER2] = (int)vcTiltPos;

                if ((buffer[13] & 0x04) != 0)
                    alarm |= 2;
                if ((buffer[13] & 0x08) != 0)
                    alarm |= 16;
                if ((buffer[13] & 0x10) != 0)
                    alarm |= 32;
                if ((buffer[13] & 0x20) != 0)
                    alarm |= 128;
                sharedData.param[(int)SharedData.ParamID.STATUS_FLAGS] = (int)alarm;

                // The stop decision is keyed on the two signed 16-bit values ORed together.
                detectPTC90Data.StopInqWhenNoChange(ref msgBoxes[(int)MsgBoxNames.INQ_PTC90DATA], (int)(vpTiltPos | vcTiltPos));
            }
            return ret;
        }



        /// <summary>
        /// Cycles through check delegates, resuming after the last one that produced a message, so
        /// that no check starves the others.
        /// </summary>
        class RoundRobin
        {
            CheckForMessage[] delegates;
            int currentItem;

            public RoundRobin(CheckForMessage[] delegateArray)
            {
                currentItem = 0;
                delegates = delegateArray;
            }

            /// <summary>
            /// Tries each delegate at most once, starting at currentItem. It returns the first
            /// non-negative result, or -1 if none gives one, in which case the start point stays
            /// put. For example, with seven delegates, a hit at index 3 makes the next call start
            /// at 4.
            /// </summary>
            public int GetNext()
            {
                int ret = -1;
                int idx = currentItem;
                for (int i = 0; i< delegates.Length; i++)
                {
                    ret = delegates[idx]();
                    if(ret >= 0)
                    {   // found a transmission request!
                        currentItem = (idx + 1) % delegates.Length;
                        break;
                    }

                    idx = (idx + 1) % delegates.Length; // not found, try next one
                }
                return ret;
            }
        }

        class ChangeDetect
        {
            /// <summary>
            /// Ring of the three most recent readings, overwritten in turn.
            /// </summary>
            int[] values = new int[3];
            int index;
            /// <summary>
            /// Records the reading, then reports whether all three stored readings are now equal.
            /// </summary>
            private bool IsStill(int new_value)
            {
                values[index] = new_value;
                index = (index + 1) % values.Length;
                int first = values[0];
                int i = 1;
                for (; i < values.Length; i++)
                {
                    if (first != values[i])
                        break;
                }
                return i == values.Length;
            }
            /// <summary>
            /// Fills the ring with distinct values, so stillness cannot be reported until new
            /// readings have replaced at least two of them.
            /// </summary>
            public void Reset()
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = i; // different values
                }
            }
            public void StopInqWhenNoChange(ref MsgBox msgBox, int new_value)
            {
                // IsStill comes first, so the history is updated on every reading. Polling stops
                // only after a bFinish linger has run at least 2000 ms. For example, with
                // repeatTime 3000, the timer must have fallen below 1000.
                if (IsStill(new_value) && !msgBox.bRepeat && msgBox.repeatTimer < msgBox.repeatTime - 2000)
                {
                    // No change detected, stop repeating
                    msgBox.repeatTimer = 0;
                }
            }
        }

    }
}
