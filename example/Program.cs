/*
 * Sends one command frame to the serial port named on the command line, then for ten seconds
 * prints each message received and answers data messages with an ACK. Enet3_Manager keeps the last
 * message in static state, so the ACK and NCK checks and the Incoming_Data_Buffer read are only
 * meaningful right after Process_Enet_Manager returns true.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace HID_CardReader_Monitor
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <port> <command text> [zaltazo]");
                return 1;
            }

            Enet3_Manager.Start_Enet3_Manager();
            SerialPort Port_Connection = new SerialPort(args[0]);
            Port_Connection.Open();

            // The flag is set only when a third argument is exactly "zaltazo"; in the tests it
            // changes the header bytes after 00 from 30 03 to 2C F2.
            if (!Enet3_Manager.Send_Enet3_Command(Port_Connection, args[1], args.Length > 2 && args[2] == "zaltazo"))
            {
                Console.WriteLine("send failed");
                return 1;
            }
            Console.WriteLine("sent");

            // For 10 seconds, print each message the device sends and answer data messages with an ACK.
            Stopwatch Timer = Stopwatch.StartNew();
            while (Timer.Elapsed.TotalSeconds < 10)
            {
                if (!Enet3_Manager.Process_Enet_Manager(Port_Connection))
                {
                    // No complete message was ready, so pause briefly instead of polling in a
                    // tight loop.
                    Thread.Sleep(50);
                }
                else if (Enet3_Manager.Is_Message_Is_ACK_Message())
                {
                    Console.WriteLine("ACK");
                }
                else if (Enet3_Manager.Is_Message_Is_NCK_Message())
                {
                    Console.WriteLine("NCK");
                }
                else
                {
                    // Printed as space-separated hex, for example 00 30 03 05 42.
                    Console.WriteLine(BitConverter.ToString(Enet3_Manager.Incoming_Data_Buffer.ToArray()).Replace('-', ' '));
                    Enet3_Manager.Send_Ack_Or_Nck(Port_Connection, true);
                }
            }

            Port_Connection.Close();
            return 0;
        }
    }
}
