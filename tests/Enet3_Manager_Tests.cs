/*
 * Checks Enet3_Manager against a simulated device over two linked pseudo-terminals that socat
 * creates. Serial_Pair opens both ends once for the whole test class, and the test class
 * constructor resets the manager and empties both input buffers before each test, so bytes or
 * half-frames left by one test cannot reach the next. Outgoing frames are read back at the device
 * end with Read_At_Device, while incoming ones are written there and handed to a single
 * Process_Enet_Manager call by Receive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace HID_CardReader_Monitor
{
    /// <summary>
    /// A virtual null-modem cable made by socat: the class's port on one end, and the test playing
    /// the device on the other.
    /// </summary>
    public class Serial_Pair : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own temporary folder, which holds the two pty links and is deleted
        /// in Dispose.
        /// </summary>
        private readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Process Socat_Process;
        public readonly SerialPort Host_Port;
        public readonly SerialPort Device_Port;

        public Serial_Pair()
        {
            Socat_Process = Process.Start("socat", $"pty,raw,echo=0,link={Folder}/host pty,raw,echo=0,link={Folder}/device");
            // Waits at most 5 s for socat to create both links; the ports are opened when both
            // exist or when the time runs out.
            SpinWait.SpinUntil(() => File.Exists(Folder + "/host") && File.Exists(Folder + "/device"), 5000);
            Host_Port = new SerialPort(Folder + "/host");
            Device_Port = new SerialPort(Folder + "/device");
            Host_Port.Open();
            Device_Port.Open();
        }

        public void Dispose()
        {
            Host_Port.Close();
            Device_Port.Close();
            // The ports are closed before socat is killed, and the folder is deleted only after
            // socat has exited.
            Socat_Process.Kill();
            Socat_Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    // The class's state is static, so all tests stay in this one class (one collection).
    public class Enet3_Manager_Tests : IClassFixture<Serial_Pair>
    {
        /// <summary>
        /// Start 3C, payload 00 30 03 05 42, checksum 7A (0x30+0x03+0x05+0x42), end 3E.
        /// </summary>
        private static readonly byte[] Device_Frame = { 0x3C, 0x00, 0x30, 0x03, 0x05, 0x42, 0x7A, 0x3E };
        private readonly Serial_Pair Pair;

        public Enet3_Manager_Tests(Serial_Pair Pair)
        {
            this.Pair = Pair;
            // xUnit builds a new instance for every test, so this reset runs before each test
            // while the Serial_Pair stays shared.
            Enet3_Manager.Start_Enet3_Manager();
            Pair.Host_Port.DiscardInBuffer();
            Pair.Device_Port.DiscardInBuffer();
        }

        /// <summary>
        /// Everything that reached the device end once Count bytes have arrived.
        /// </summary>
        private byte[] Read_At_Device(int Count)
        {
            // Waits at most 2 s, then reads whatever is there, which may be more or fewer than
            // Count bytes; a shortfall shows up as a failed Assert.Equal.
            SpinWait.SpinUntil(() => Pair.Device_Port.BytesToRead >= Count, 2000);
            byte[] Bytes = new byte[Pair.Device_Port.BytesToRead];
            Pair.Device_Port.Read(Bytes, 0, Bytes.Length);
            return Bytes;
        }

        /// <summary>
        /// The device writes the bytes; once all have reached the host, the class processes them.
        /// </summary>
        private bool Receive(params byte[] Bytes)
        {
            Pair.Device_Port.Write(Bytes, 0, Bytes.Length);
            SpinWait.SpinUntil(() => Pair.Host_Port.BytesToRead >= Bytes.Length, 2000);
            // Exactly one processing call, so a write holding two frames yields only the first, as
            // Receive_Two_Frames_One_Per_Call relies on.
            return Enet3_Manager.Process_Enet_Manager(Pair.Host_Port);
        }

        [Fact]
        public void Send_Command_Frames_The_Text()
        {
            Assert.True(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "A", false));
            // The checksum 79 is the low byte of 0x00+0x30+0x03+0x05+0x41.
            Assert.Equal(new byte[] { 0x3C, 0x00, 0x30, 0x03, 0x05, 0x41, 0x79, 0x3E }, Read_At_Device(8));
            // After a send the transmit LED timer is expected to be 5.
            Assert.Equal(5, Enet3_Manager.LED_TX_ON_TIMER);

            Assert.True(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "A", true));
            // With the flag set the header becomes 00 2C F2 05, and 0x2C+0xF2+0x05+0x41 = 0x164,
            // giving checksum 64.
            Assert.Equal(new byte[] { 0x3C, 0x00, 0x2C, 0xF2, 0x05, 0x41, 0x64, 0x3E }, Read_At_Device(8));
        }

        [Fact]
        public void Send_Command_Escapes_Data_And_Checksum()
        {
            // 0x38 + 0x3C + 0x3E + 0x10 + 0x7A sums to 0x3C, which is escaped too.
            Assert.True(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "<>\u0010z", false));
            // 3C, 3E and 10 go out as 10 01, 10 02 and 10 10, and the checksum is summed over the
            // unescaped bytes.
            Assert.Equal(new byte[] { 0x3C, 0x00, 0x30, 0x03, 0x05, 0x10, 0x01, 0x10, 0x02, 0x10, 0x10, 0x7A, 0x10, 0x01, 0x3E }, Read_At_Device(15));
        }

        [Fact]
        public void Send_Command_With_A_Char_Above_255_Writes_Nothing()
        {
            Assert.False(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "A\u0100", false));
            Assert.True(Enet3_Manager.Send_Ack_Or_Nck(Pair.Host_Port, true));
            // Only the ACK's five bytes arrive, showing that the rejected command wrote nothing to
            // the port.
            Assert.Equal(new byte[] { 0x3C, 0xFF, 0xFF, 0xFF, 0x3E }, Read_At_Device(5));
        }

        [Fact]
        public void Send_Ack_And_Nck()
        {
            Assert.True(Enet3_Manager.Send_Ack_Or_Nck(Pair.Host_Port, true));
            Assert.Equal(new byte[] { 0x3C, 0xFF, 0xFF, 0xFF, 0x3E }, Read_At_Device(5));
            Assert.True(Enet3_Manager.Send_Ack_Or_Nck(Pair.Host_Port, false));
            Assert.Equal(new byte[] { 0x3C, 0x00, 0x00, 0x00, 0x3E }, Read_At_Device(5));
        }

        [Fact]
        public void Receive_A_Frame_From_The_Device()
        {
            Assert.True(Receive(Device_Frame));
            // The buffer holds the unescaped payload without the start byte, checksum or end byte.
            Assert.Equal(new byte[] { 0x00, 0x30, 0x03, 0x05, 0x42 }, Enet3_Manager.Incoming_Data_Buffer);
            Assert.Equal(5, Enet3_Manager.LED_RX_ON_TIMER);
        }

        [Fact]
        public void Receive_Rejects_Bad_Frames()
        {
            Assert.False(Receive(0x3C, 0x00, 0x30, 0x03, 0x05, 0x42, 0x79, 0x3E)); // bad checksum
            // 10 03 is not one of the three escape pairs.
            Assert.False(Receive(0x3C, 0x10, 0x03, 0x00, 0x30, 0x03, 0x05, 0x42, 0x7A, 0x3E)); // bad escape
            Assert.False(Receive(0x3C, 0x00, 0x00, 0x3E)); // two bytes only
            // Bytes seen before any 3C are not taken as part of a frame.
            Assert.False(Receive(0x00, 0x41, 0x41, 0x3E)); // outside a frame
        }

        [Fact]
        public void Receive_Decodes_Escapes_And_Restarts_On_A_Start_Byte()
        {
            // A frame cut short by a new start byte, then 3C 3E 10 escaped in the payload.
            Assert.True(Receive(0x3C, 0x00, 0x11, 0x3C, 0x10, 0x01, 0x10, 0x02, 0x10, 0x10, 0x8A, 0x3E));
            // The 3C in fourth place drops 00 11 and starts a new frame; its checksum 8A is
            // 0x3C+0x3E+0x10, summed over the decoded bytes.
            Assert.Equal(new byte[] { 0x3C, 0x3E, 0x10 }, Enet3_Manager.Incoming_Data_Buffer);
        }

        [Fact]
        public void Receive_Two_Frames_One_Per_Call()
        {
            Assert.True(Receive(0x3C, 0x00, 0x30, 0x03, 0x05, 0x41, 0x79, 0x3E, 0x3C, 0x01, 0x02, 0x03, 0x3E));
            Assert.Equal(new byte[] { 0x00, 0x30, 0x03, 0x05, 0x41 }, Enet3_Manager.Incoming_Data_Buffer);
            // The second frame is still waiting in the host buffer, so a second call with no new
            // write returns it; its checksum 03 is 01+02.
            Assert.True(Enet3_Manager.Process_Enet_Manager(Pair.Host_Port));
            Assert.Equal(new byte[] { 0x01, 0x02 }, Enet3_Manager.Incoming_Data_Buffer);
        }

        [Fact]
        public void Reset_Communication_Drops_A_Half_Frame()
        {
            Assert.False(Receive(0x3C, 0x00, 0x30, 0x03));
            Enet3_Manager.Reset_Communication();
            // After the reset the tail has no start byte of its own, so nothing is accepted.
            Assert.False(Receive(0x05, 0x42, 0x7A, 0x3E));
        }

        [Fact]
        public void Echo_Of_The_Last_Frame_Sent_Is_Ignored()
        {
            Assert.True(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "A", false));
            // Bytes equal to the frame just sent that come back are treated as an echo and not
            // reported as a message.
            Assert.False(Receive(Read_At_Device(8)));
            Assert.True(Receive(Device_Frame));

            // The echo of the ACK sent in answer to a received message is ignored too.
            Assert.True(Enet3_Manager.Send_Ack_Or_Nck(Pair.Host_Port, true));
            Assert.False(Receive(Read_At_Device(5)));
            Assert.True(Receive(Device_Frame));

            // Stray bytes before an echo are not part of its frame.
            Assert.True(Enet3_Manager.Send_Enet3_Command(Pair.Host_Port, "A", false));
            // A lone 41 outside a frame is rejected, and the echo that follows is still recognised
            // as one.
            Assert.False(Receive(0x41));
            Assert.False(Receive(Read_At_Device(8)));
        }

        [Fact]
        public void Ack_And_Nck_Are_Told_Apart()
        {
            Assert.True(Receive(0x3C, 0xFF, 0xFF, 0xFF, 0x3E));
            Assert.True(Enet3_Manager.Is_Message_Is_ACK_Message());
            Assert.False(Enet3_Manager.Is_Message_Is_NCK_Message());

            Assert.True(Receive(0x3C, 0x00, 0x00, 0x00, 0x3E));
            Assert.True(Enet3_Manager.Is_Message_Is_NCK_Message());
            Assert.False(Enet3_Manager.Is_Message_Is_ACK_Message());

            Assert.True(Receive(Device_Frame));
            // A data frame counts as neither ACK nor NCK.
            Assert.False(Enet3_Manager.Is_Message_Is_ACK_Message());
            Assert.False(Enet3_Manager.Is_Message_Is_NCK_Message());
        }

        [Fact]
        public void A_Closed_Port_Returns_False()
        {
            // This port object is never opened; all three methods are expected to return false
            // rather than throw.
            SerialPort Closed_Port = new SerialPort(Pair.Host_Port.PortName);
            Assert.False(Enet3_Manager.Send_Enet3_Command(Closed_Port, "A", false));
            Assert.False(Enet3_Manager.Send_Ack_Or_Nck(Closed_Port, true));
            Assert.False(Enet3_Manager.Process_Enet_Manager(Closed_Port));
        }
    }
}
