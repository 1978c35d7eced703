/*
 * Drives one CAN socket of the first VCI device found, behind CanDriverInterface. Init or
 * InitExtended walks from the device manager to the device list, the device and its bus access
 * layer. It opens a control socket and a channel socket for the 1-based net, sizes and activates
 * the channel and takes its reader and writer. It then starts the line at the chosen bit rate with
 * an accept-all filter. Send, receive and Reset use the objects that call stored in fields, so one
 * init must succeed first. On failure the init methods call Close, which stops the line and
 * disposes what was opened, and return false.
 */
namespace CANopentool
{
    internal class VCIDriver : CanDriverInterface
    {
        //The VCI objects
        private Ixxat.Vci3.IVciDeviceManager deviceManager = null;
        private Ixxat.Vci3.IVciDeviceList deviceList = null;
        /// <summary>
        /// Kept so that Close can dispose it; the init methods use it once to pick the first
        /// device.
        /// </summary>
        private System.Collections.IEnumerator deviceEnum = null;
        private Ixxat.Vci3.IVciDevice device = null;

        //Bus access layer
        private Ixxat.Vci3.Bal.IBalObject bal = null;
        /// <summary>
        /// control and channel are opened on the same socket number: control sets bit rate, filter
        /// and line state, while channel carries the frames through reader and writer.
        /// </summary>
        private Ixxat.Vci3.Bal.Can.ICanControl control = null;
        private Ixxat.Vci3.Bal.Can.ICanChannel channel = null;
        private Ixxat.Vci3.Bal.Can.ICanMessageReader reader = null;
        private Ixxat.Vci3.Bal.Can.ICanMessageWriter writer = null;
        /// <summary>
        /// One frame buffer shared by SendMessage and SendMessageExt; each call rewrites the header
        /// fields, while data bytes past DataLength keep whatever an earlier send put there.
        /// </summary>
        private Ixxat.Vci3.Bal.Can.CanMessage msg;
        private ExtCanMessage extMsg;

        /// <summary>
        /// The bit timing and the mode that Init or InitExtended started the line with, for Reset.
        /// </summary>
        private Ixxat.Vci3.Bal.Can.CanBitrate timing;
        /// <summary>
        /// Set false by Init and true by InitExtended; Reset reads it to pick the mode and the
        /// filter again.
        /// </summary>
        private bool extended;

        public bool Init(int baudRate, uint net)
        {
            // Fresh frame buffers on every Init, so nothing from an earlier session carries over
            // into SendMessage.
            msg = new Ixxat.Vci3.Bal.Can.CanMessage();
            extMsg = new ExtCanMessage();
            extended = false;
            try
            {
                // get the VCI device manager
                deviceManager = Ixxat.Vci3.VciServer.GetDeviceManager();

                // get the available VCI devices
                deviceList = deviceManager.GetDeviceList();

                // take the first device found
                deviceEnum = deviceList.GetEnumerator();
                // Only the first entry of the device list is used; with several adapters attached,
                // which one that is depends on the list order.
                deviceEnum.MoveNext();
                device = deviceEnum.Current as Ixxat.Vci3.IVciDevice;

                // open the bus access layer of the device
                bal = device.OpenBusAccessLayer();

                if (bal != null)
                {
                    // net is 1-based: net 1 opens socket 0 and net 2 opens socket 1, while net 0
                    // wraps through uint and byte to socket 255.
                    control = bal.OpenSocket((byte)(net - 1), typeof(Ixxat.Vci3.Bal.Can.ICanControl)) as Ixxat.Vci3.Bal.Can.ICanControl;
                    channel = bal.OpenSocket((byte)(net - 1), typeof(Ixxat.Vci3.Bal.Can.ICanChannel)) as Ixxat.Vci3.Bal.Can.ICanChannel;

                    // Both sockets must open as the requested interfaces; if either fails, the
                    // else branch reports the error, closes and returns false.
                    if ((channel != null) && (control != null))
                    {
                        //configure the channel
                        channel.Initialize(RxBufferSize, TxBufferSize, false);
                        channel.Activate();

                        //get the messagereader and messagewriter
                        reader = channel.GetMessageReader();
                        writer = channel.GetMessageWriter();

                        //configure and start the CAN controller
                        timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia125KBit;//default


                        // baudRate is in kbit/s; any value not listed keeps the 125 kbit/s
                        // default, so for example 333 starts the line at 125 kbit/s without any
                        // report.
                        switch (baudRate)
                        {
                            case 10:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia10KBit;
                                break;
                            case 20:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia20KBit;
                                break;
                            case 100:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate._100KBit;
                                break;
                            case 50:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia50KBit;
                                break;
                            case 125:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia125KBit;
                                break;
                            case 250:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia250KBit;
                                break;
                            case 400:
                                // 400 kbit/s is built from two raw bit-timing values instead of a
                                // named rate.
                                timing = new Ixxat.Vci3.Bal.Can.CanBitrate(1, 22);
                                break;
                            case 500:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia500KBit;
                                break;
                            case 800:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia800KBit;
                                break;
                            case 1000:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia1000KBit;
                                break;
                        }

                        // The line mode combines standard frames with ErrFrame, and Reset later
                        // rebuilds this same mode from timing and extended.
                        control.InitLine(Ixxat.Vci3.Bal.Can.CanOperatingModes.Standard | Ixxat.Vci3.Bal.Can.CanOperatingModes.ErrFrame, timing);
                        // Acceptance code and mask All let every standard identifier through, so
                        // filtering by id is left to the caller.
                        control.SetAccFilter(Ixxat.Vci3.Bal.Can.CanFilter.Std, (uint)Ixxat.Vci3.Bal.Can.CanAccCode.All, (uint)Ixxat.Vci3.Bal.Can.CanAccMask.All);

                        // The line starts only after mode and filter are set; Reset repeats the
                        // same InitLine, SetAccFilter, StartLine order.
                        control.StartLine();
                    }
                    else
                    {
                        // Close is called on the partial setup; it skips objects that are still
                        // null.
                        ErrorOutNamespace.ErrorOut.ReportErrorCanInitError("VCI3Driver FAILED CHANNEL CONTROL SECTION");

                        Close();
                        return false;
                    }
                }
                else
                {
                    ErrorOutNamespace.ErrorOut.ReportErrorCanInitError("VCI3Driver FAILED BUS_ACCESS_LAYER");

                    Close();
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // The full exception text goes to the console and to ErrorOut as the detail under
                // its fixed CAN init summary.
                string strMessage = string.Format("VCI3Driver EXCEPTION: {0}", ex);
                System.Console.WriteLine(strMessage);
                ErrorOutNamespace.ErrorOut.ReportErrorCanInitError(strMessage);

                Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the same sequence as Init, but the line runs in extended mode with an
        /// extended-id filter; failures close and return false without a report to ErrorOut.
        /// </summary>
        public bool InitExtended(int baudRate, uint net)
        {
            msg = new Ixxat.Vci3.Bal.Can.CanMessage();
            // Set before setup so that a Reset after a successful call restores extended mode.
            extended = true;
            try
            {
                deviceManager = Ixxat.Vci3.VciServer.GetDeviceManager();
                deviceList = deviceManager.GetDeviceList();
                deviceEnum = deviceList.GetEnumerator();
                deviceEnum.MoveNext();
                device = deviceEnum.Current as Ixxat.Vci3.IVciDevice;
                bal = device.OpenBusAccessLayer();

                if (bal != null)
                {
                    control = bal.OpenSocket((byte)(net - 1), typeof(Ixxat.Vci3.Bal.Can.ICanControl)) as Ixxat.Vci3.Bal.Can.ICanControl;
                    channel = bal.OpenSocket((byte)(net - 1), typeof(Ixxat.Vci3.Bal.Can.ICanChannel)) as Ixxat.Vci3.Bal.Can.ICanChannel;

                    if ((channel != null) && (control != null))
                    {
                        channel.Initialize(RxBufferSize, TxBufferSize, false);
                        channel.Activate();
                        reader = channel.GetMessageReader();
                        writer = channel.GetMessageWriter();

                        timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia125KBit;//default

                        switch (baudRate)
                        {
                            case 10:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia10KBit;
                                break;
                            case 20:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia20KBit;
                                break;
                            case 100:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate._100KBit;
                                break;
                            case 50:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia50KBit;
                                break;
                            case 125:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia125KBit;
                                break;
                            case 250:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia250KBit;
                                break;
                            case 400:
                                timing = new Ixxat.Vci3.Bal.Can.CanBitrate(1, 22);
                                break;
                            case 500:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia500KBit;
                                break;
                            case 800:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia800KBit;
                                break;
                            case 1000:
                                timing = Ixxat.Vci3.Bal.Can.CanBitrate.Cia1000KBit;
                                break;
                        }

                        // Extended plus ErrFrame, together with the Ext filter and All code and
                        // mask, accepts every extended identifier.
                        control.InitLine(Ixxat.Vci3.Bal.Can.CanOperatingModes.Extended | Ixxat.Vci3.Bal.Can.CanOperatingModes.ErrFrame, timing);
                        control.SetAccFilter(Ixxat.Vci3.Bal.Can.CanFilter.Ext, (uint)Ixxat.Vci3.Bal.Can.CanAccCode.All, (uint)Ixxat.Vci3.Bal.Can.CanAccMask.All);
                        control.StartLine();
                    }
                    else
                    {
                        Close();
                        return false;
                    }
                }
                else
                {
                    Close();
                    return false;
                }
            }
            catch (System.Exception)
            {
                Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops traffic first, deactivating the channel and then stopping the line, and only then
        /// disposes the objects.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (channel != null)
                {
                    channel.Deactivate();
                }

                if (control != null)
                {
                    control.StopLine();
                }

                //Clear up the vci objects
                DisposeVciObject(deviceManager);
                // Disposal runs from the device manager down to reader and writer; an exception at
                // any step returns false and leaves the later objects undisposed.
                DisposeVciObject(deviceList);
                DisposeVciObject(deviceEnum);
                DisposeVciObject(bal);
                DisposeVciObject(control);
                DisposeVciObject(channel);
                DisposeVciObject(reader);
                DisposeVciObject(writer);
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs a successful Init or InitExtended first, since writer is set there.
        /// </summary>
        public bool SendMessage(StdCanMessage message)
        {
            msg.TimeStamp = 0;
            msg.Identifier = (uint)message.id;
            msg.FrameType = Ixxat.Vci3.Bal.Can.CanMsgFrameType.Data;
            msg.SelfReceptionRequest = false;
            // ExtendedFrameFormat false sends an 11-bit identifier frame; SendMessageExt is the
            // variant that sets it.
            msg.ExtendedFrameFormat = false;
            msg.DataLength = (byte)message.length;
            msg.RemoteTransmissionRequest = message.rtr;

            // The copy count comes from msg.DataLength, the byte-cast length, so a length of 3
            // copies data[0] through data[2].
            for (short s = 0; s < msg.DataLength; s++)
            {
                msg[s] = message.data[s];
            }

            // Returns the writer's own result, with no retry.
            return writer.SendMessage(msg);
        }

        /// <summary>
        /// Same as SendMessage, but the frame is marked extended.
        /// </summary>
        public bool SendMessageExt(ExtCanMessage message)
        {
            msg.TimeStamp = 0;
            msg.Identifier = (uint)message.id;
            msg.FrameType = Ixxat.Vci3.Bal.Can.CanMsgFrameType.Data;
            msg.SelfReceptionRequest = false;
            msg.DataLength = (byte)message.length;
            // This is the only header difference from SendMessage: the frame is flagged extended,
            // so message.id goes out as a 29-bit identifier.
            msg.ExtendedFrameFormat = true;
            msg.RemoteTransmissionRequest = message.rtr;

            for (short s = 0; s < msg.DataLength; s++)
            {
                msg[s] = message.data[s];
            }

            return writer.SendMessage(msg);
        }

        /// <summary>
        /// Restarts the line at the rate and in the mode that Init or InitExtended used.
        /// </summary>
        public void Reset()
        {
            // Requires a successful Init or InitExtended, since control and timing come from
            // there; the line is reset and fully rebuilt, not just restarted.
            control.ResetLine();
            control.InitLine((extended ? Ixxat.Vci3.Bal.Can.CanOperatingModes.Extended : Ixxat.Vci3.Bal.Can.CanOperatingModes.Standard) | Ixxat.Vci3.Bal.Can.CanOperatingModes.ErrFrame, timing);
            control.SetAccFilter(extended ? Ixxat.Vci3.Bal.Can.CanFilter.Ext : Ixxat.Vci3.Bal.Can.CanFilter.Std, (uint)Ixxat.Vci3.Bal.Can.CanAccCode.All, (uint)Ixxat.Vci3.Bal.Can.CanAccMask.All);
            control.StartLine();
        }

        /// <summary>
        /// Returns false when reader.ReadMessage yields no frame, and agtMessage is then a fresh
        /// StdCanMessage.
        /// </summary>
        public bool GetMessage(out StdCanMessage agtMessage, uint timeout)
        {
            Ixxat.Vci3.Bal.Can.CanMessage stcCanMsg;
            agtMessage = new StdCanMessage();
            if (reader.ReadMessage(out stcCanMsg) == false)
            {
                return false;
            }

            //Only data frames are passed on
            if (stcCanMsg.FrameType != Ixxat.Vci3.Bal.Can.CanMsgFrameType.Data)
            {
                // Frames of any other type, such as the error frames that the ErrFrame mode
                // admits, are read and dropped here; the caller sees false, just as for an empty
                // reader.
                return false;
            }

            // The identifier is narrowed to short, so an extended identifier keeps only its low 16
            // bits: 0x12345 becomes 0x2345.
            agtMessage.id = (short)stcCanMsg.Identifier;
            // Lengths above 8 are clamped, so 12 becomes 8 and the copy below never reads past
            // eight bytes.
            if (stcCanMsg.DataLength > 8)
                agtMessage.length = 8;
            else
                agtMessage.length = stcCanMsg.DataLength;

            for (short i = 0; i < agtMessage.length; i++)
                agtMessage.data[i] = stcCanMsg[i];

            return true;
        }

        /// <summary>
        /// Disposes obj if it implements IDisposable and skips it if it is null. The driver's fields
        /// keep their references.
        /// </summary>
        private static void DisposeVciObject(object obj)
        {
            if (null != obj)
            {
                System.IDisposable dispose = obj as System.IDisposable;
                if (null != dispose)
                {
                    dispose.Dispose();
                }
            }
        }

        /// <summary>
        /// Unlike Reset, this does not call InitLine or SetAccFilter between ResetLine and
        /// StartLine.
        /// </summary>
        private void RestartLine()
        {
            control.ResetLine();
            control.StartLine();
        }

        //Set some parameters for the driver
        private static ushort RxBufferSize = 64;
        /// <summary>
        /// Receive and transmit FIFO sizes passed to channel.Initialize by both init methods.
        /// </summary>
        private static ushort TxBufferSize = 256;
    }
}
