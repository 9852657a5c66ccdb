/*
 * Frames, unescapes and checks bytes for a serial link that wraps each message between 0x3C and
 * 0x3E, uses 0x10 as an escape byte, and puts a one-byte additive checksum before the end byte.
 * The send methods build and write either a command frame or a fixed ACK/NCK frame, and record a
 * CRC of the exact bytes written. Process_Enet_Manager reads the port a byte at a time, keeps a
 * running CRC, and feeds each byte to a receive state machine whose state lives in the shared
 * static fields. A completed frame whose CRC matches the last sent frame is treated as an echo and
 * dropped. Any other completed frame is left in Incoming_Data_Buffer for the caller.
 * Start_Enet3_Manager must run first so the buffer exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HID_CardReader_Monitor
{
    class Enet3_Manager
    {
        /// <summary>
        /// Holds the unescaped bytes of the frame being received. Once a frame completes, its
        /// trailing checksum has been removed and the caller reads the payload from here.
        /// </summary>
        public static List<byte> Incoming_Data_Buffer = null;
        public static bool Is_Recieving_Data = false;
        /// <summary>
        /// Set after a 0x10 escape byte, so the next byte is decoded as an escape code rather than
        /// stored.
        /// </summary>
        public static bool Is_Expecting_For_Pad_Byte = false;

        /// <summary>
        /// Both timers are set to 5 on each receive or send. Nothing in this class counts them
        /// down.
        /// </summary>
        public static int LED_RX_ON_TIMER = 0;
        public static int LED_TX_ON_TIMER = 0;

        /// <summary>
        /// CRC over the exact wire bytes last written, including delimiters and escapes. It is 0
        /// after start and after an echo has been matched.
        /// </summary>
        private static ushort Last_Message_Sent_CRC = 0;
        private static ushort Current_In_Message_CRC = 0;

        public static void Start_Enet3_Manager()
        {
            if (Incoming_Data_Buffer == null)
            {
                Incoming_Data_Buffer = new List<byte>();
            }
            else
            {
                Incoming_Data_Buffer.Clear();
            }

            Is_Recieving_Data = false;
            Is_Expecting_For_Pad_Byte = false;
            LED_RX_ON_TIMER = 0;
            LED_TX_ON_TIMER = 0;

            Last_Message_Sent_CRC = 0;
            Current_In_Message_CRC = 0;
        }

        /// <summary>
        /// Returns true as soon as a non-echo frame completes, leaving any further bytes in the
        /// port for the next call. The caller must read Incoming_Data_Buffer before calling again,
        /// because the next 0x3C clears it. Any exception, including a closed port, is swallowed
        /// and gives false.
        /// </summary>
        public static bool Process_Enet_Manager(System.IO.Ports.SerialPort Port_Connection)
        {
            try
            {
                if (Port_Connection != null && Port_Connection.BytesToRead > 0)
                {
                    while (Port_Connection.BytesToRead > 0)
                    {
                        byte[] TempArray = new byte[1];
                        Port_Connection.Read(TempArray, 0, 1);

                        // The running CRC covers every raw byte of a frame as it arrives, including
                        // delimiters and escape bytes, and starts again at each start byte.
                        // It can only equal Last_Message_Sent_CRC when the port hands back the
                        // exact wire bytes this class last wrote, so its own echo is recognised.
                        if (TempArray[0] == 0x3C)
                        {
                            Current_In_Message_CRC = 0;
                        }
                        Current_In_Message_CRC = Calculate_CRC(Current_In_Message_CRC, TempArray[0]);

                        // Process the data packet and check for a complete mesasge and process the bytes
                        if (Process_Communication_Data_Byte(TempArray[0]))
                        {
                            // Data is recieved, so check if its the process the RX as a ACK/NCK
                            if (Current_In_Message_CRC == Last_Message_Sent_CRC)
                            {
                                // ACK/NCK so clear
                                Reset_Communication();
                                // Zeroing the stored CRC means a later frame with the same bytes
                                // is passed up rather than dropped as another echo.
                                Last_Message_Sent_CRC = 0;
                                Current_In_Message_CRC = 0;
                            }
                            else
                            {
                                // Refer up the stack...
                                LED_RX_ON_TIMER = 5;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true only when a valid end byte closes a frame whose checksum matches. Every
        /// malformed case resets the state and returns false.
        /// </summary>
        private static bool Process_Communication_Data_Byte(byte RcvdByte)
        {
            byte Checksum = 0;

            if (RcvdByte == 0x3C)
            {
                Reset_Communication();
                Is_Recieving_Data = true;
            }
            else if ((Is_Recieving_Data == true) && (RcvdByte == 0x3E))
            {
                // A frame needs at least one summed byte plus the checksum. A header of 255 is
                // skipped, so it needs two bytes besides the checksum.
                if (Incoming_Data_Buffer.Count > 2)
                {
                    // For an ACK frame 3C FF FF FF 3E, the buffer is FF FF FF. Index 0 is 255 and
                    // is skipped, so the sum is just index 1 = FF. That matches the last byte, and
                    // the buffer becomes FF FF.
                    if (Incoming_Data_Buffer[0] == 255)
                    {
                        for (int i = 1; i < Incoming_Data_Buffer.Count - 1; i++)
                            Checksum += Incoming_Data_Buffer[i];
                    }
                    else
                    {
                        for (int i = 0; i < Incoming_Data_Buffer.Count - 1; i++)
                            Checksum += Incoming_Data_Buffer[i];
                    }

                    // The byte sum wraps modulo 256, matching how the sender accumulates
                    // Check_Sum.
                    if (Checksum == Incoming_Data_Buffer[Incoming_Data_Buffer.Count - 1])
                    {
                        // Remove the checksum at the end
                        Incoming_Data_Buffer.RemoveAt(Incoming_Data_Buffer.Count - 1);

                        // A data packet has been completed
                        return true;
                    }
                    else
                    {
                        Reset_Communication();
                    }
                }
                else
                {
                    Reset_Communication();
                }
            }
            else if (Is_Recieving_Data == true)
            {
                // Escape codes are 01 for 0x3C, 02 for 0x3E and 10 for 0x10. Any other code aborts
                // the frame.
                if (Is_Expecting_For_Pad_Byte == true)
                {
                    Is_Expecting_For_Pad_Byte = false;
                    if (RcvdByte == 0x01)
                    {
                        Incoming_Data_Buffer.Add(0x3C);
                    }
                    else if (RcvdByte == 0x02)
                    {
                        Incoming_Data_Buffer.Add(0x3E);
                    }
                    else if (RcvdByte == 0x10)
                    {
                        Incoming_Data_Buffer.Add(0x10);
                    }
                    else
                    {
                        Reset_Communication();
                    }
                }
                else if (RcvdByte == 0x10)
                {
                    Is_Expecting_For_Pad_Byte = true;
                }
                else
                {
                    Incoming_Data_Buffer.Add(RcvdByte);
                }
            }
            else
            {
                // Bytes arriving outside a frame are discarded.
                Reset_Communication();
            }

            return false;
        }

        /// <summary>
        /// Builds 3C, 00, two header bytes chosen by Is_Zaltazo, 05, each character of Data as one
        /// byte, checksum, 3E. Example: Data "A" without Is_Zaltazo sums 00+30+03+05+41 = 0x79.
        /// </summary>
        public static bool Send_Enet3_Command(System.IO.Ports.SerialPort Port_Connection, string Data, bool Is_Zaltazo)
        {
            try
            {                
                List<byte> DataToSendList = new List<byte>();
                byte[] DataToSendArray = null;
                byte Check_Sum = 0;

                Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x3C, false, false);
                Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x00, true, true);

                if (Is_Zaltazo)
                {
                    Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x2C, true, true);
                    Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0xF2, true, true);
                }
                else
                {
                    Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x30, true, true);
                    Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x03, true, true);
                }

                Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x05, true, true);

                for (int i = 0; i < Data.Length; i++)
                {
                    // Convert.ToByte throws for a character above 255. The catch then returns
                    // false before anything is written.
                    Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, Convert.ToByte(Data[i]), true, true);
                }

                // The checksum is escaped if it equals a special byte, but it is not added to
                // itself.
                Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, Check_Sum, true, false);
                Insert_Byte_Into_Array(ref DataToSendList, ref Check_Sum, 0x3E, false, false);

                DataToSendArray = DataToSendList.ToArray();
                // The CRC is taken over the escaped bytes because those are what the port echoes
                // back.
                Update_Last_Message_Sent_CRC(DataToSendArray);

                Port_Connection.Write(DataToSendArray, 0, DataToSendArray.Length);
                LED_TX_ON_TIMER = 5;
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// With padding, 0x3C, 0x3E and 0x10 each become two bytes, for example 0x3E becomes 10 02.
        /// The checksum always uses the unescaped value.
        /// </summary>
        private static void Insert_Byte_Into_Array(ref List<byte> Data_List, ref byte Check_Sum, byte Data_Byte, bool Pad_If_Need_To, bool Add_To_CheckSum)
        {
            if (Add_To_CheckSum)
            {
                Check_Sum += Data_Byte;
            }

            if (Pad_If_Need_To)
            {
                if (Data_Byte == 0x3C)
                {
                    Data_List.Add(0x10); Data_List.Add(0x01);
                }
                else if (Data_Byte == 0x3E)
                {
                    Data_List.Add(0x10); Data_List.Add(0x02);
                }
                else if (Data_Byte == 0x10)
                {
                    Data_List.Add(0x10); Data_List.Add(0x10);
                }
                else
                {
                    Data_List.Add(Data_Byte);
                }
            }
            else
            {
                Data_List.Add(Data_Byte);
            }
        }

        public static bool Send_Ack_Or_Nck(System.IO.Ports.SerialPort Port_Connection, bool ACK)
        {
            try
            {
                byte[] CommandBuffer = null;

                if (ACK)
                {
                    // These fixed frames contain no escapes. After receipt, the checksum rule
                    // reduces them to the two-byte buffers tested by the two Is_Message methods
                    // below.
                    CommandBuffer = new byte[] { 0x3C, 0xFF, 0xFF, 0xFF, 0x3E }; // ACK
                }
                else
                {
                    CommandBuffer = new byte[] { 0x3C, 0x00, 0x00, 0x00, 0x3E }; // NCK
                }

                // Recording the CRC lets Process_Enet_Manager drop the port's echo of this
                // ACK/NCK.
                Update_Last_Message_Sent_CRC(CommandBuffer);

                Port_Connection.Write(CommandBuffer, 0, CommandBuffer.Length);
                LED_TX_ON_TIMER = 5;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Is_Message_Is_ACK_Message()
        {
            // Expects the buffer after checksum removal. This throws if Start_Enet3_Manager was
            // never called.
            if ((Incoming_Data_Buffer.Count == 2) && (Incoming_Data_Buffer[0] == 0xFF) && (Incoming_Data_Buffer[1] == 0xFF))
            {
                return true;
            }
            return false;
        }

        public static bool Is_Message_Is_NCK_Message()
        {
            if ((Incoming_Data_Buffer.Count == 2) && (Incoming_Data_Buffer[0] == 0) && (Incoming_Data_Buffer[1] == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves both CRC fields untouched, so echo detection still works across resets.
        /// </summary>
        public static void Reset_Communication()
        {
            Incoming_Data_Buffer.Clear();
            Is_Recieving_Data = false;
            Is_Expecting_For_Pad_Byte = false;
        }

        /// <summary>
        /// A null or empty array leaves the stored CRC at 0.
        /// </summary>
        private static void Update_Last_Message_Sent_CRC(byte[] Data_To_Send_Array)
        {
            Last_Message_Sent_CRC = 0;

            if (Data_To_Send_Array != null)
            {
                if (Data_To_Send_Array.Length > 0)
                {
                    for (int i = 0; i < Data_To_Send_Array.Length; i++)
                    {
                        Last_Message_Sent_CRC = Calculate_CRC(Last_Message_Sent_CRC, Data_To_Send_Array[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Processes Value least-significant bit first over eight steps. When the low bit of
        /// Old_CRC XOR Value is 1, it shifts right and XORs with 0x1021; otherwise it only shifts.
        /// </summary>
        private static ushort Calculate_CRC(ushort Old_CRC, byte Value)
        {
            for (int i = 0; i < 8; i++)
            {
                if ((Old_CRC ^ Value) % 2 > 0)
                {
                    Old_CRC = (ushort)((Old_CRC >> 1) ^ 0x1021);
                }
                else
                {
                    Old_CRC = (ushort)(Old_CRC >> 1);
                }
                Value = (byte)(Value >> 1);
            }
            return Old_CRC;
        }
    }
}
