// Stand-in for the controller: unit 1 with 65536 coils and 65536 input registers, answering Modbus
// RTU on a serial port, or Modbus TCP on 127.0.0.1:502 with "tcp" in place of the port.
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Modbus.Device;

namespace Device
{
    class Program
    {
        static readonly bool[] coils = new bool[65536];
        static readonly ushort[] inputs = new ushort[65536];

        // Device PORT|tcp [cADDRESS=0|1 ...] [iADDRESS=VALUE[,VALUE...] ...]
        static void Main(string[] args)
        {
            foreach (string arg in args[1..])
            {
                string[] pair = arg[1..].Split('=');
                int address = int.Parse(pair[0]);
                if (arg[0] == 'c')
                    coils[address] = pair[1] == "1";
                else
                    foreach (string value in pair[1].Split(','))
                        inputs[address++] = ushort.Parse(value);
            }
            if (args[0] == "tcp")
                ServeTcp();
            else
                ServeRtu(args[0]);
        }

        static void ServeRtu(string name)
        {
            SerialPort port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("Device ready on " + name);
            byte[] frame = new byte[256];
            while (true)
            {
                // An RTU frame ends where the bytes pause.
                port.ReadTimeout = SerialPort.InfiniteTimeout;
                int length = port.Read(frame, 0, frame.Length);
                port.ReadTimeout = 20;
                try
                {
                    while (length < frame.Length)
                        length += port.Read(frame, length, frame.Length - length);
                }
                catch (TimeoutException) { }
                byte[] reply = ModbusCrc.Check(frame, length) ? Answer(frame[..(length - 2)]) : null;
                if (reply != null)
                    port.Write(ModbusCrc.Append(reply), 0, reply.Length + 2);
            }
        }

        static void ServeTcp()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 502);
            listener.Start();
            Console.WriteLine("Device ready on 127.0.0.1:502");
            byte[] head = new byte[6];
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        // The MBAP header goes back as it came, but for the length.
                        stream.ReadExactly(head);
                        byte[] request = new byte[head[4] << 8 | head[5]];
                        stream.ReadExactly(request);
                        byte[] reply = Answer(request);
                        if (reply == null)
                            continue;
                        head[4] = (byte)(reply.Length >> 8);
                        head[5] = (byte)reply.Length;
                        stream.Write([.. head, .. reply]);
                    }
                }
                catch (IOException) { }
            }
        }

        // The response body (unit, function, data) to a request body, or null for another unit.
        static byte[] Answer(byte[] request)
        {
            if (request[0] != 1)
                return null;
            byte function = request[1];
            if (function != 1 && function != 4 && function != 5)
                return [1, (byte)(function | 0x80), 1];
            int address = request[2] << 8 | request[3], count = request[4] << 8 | request[5];
            // In this stub, any value other than 0xFF00 turns the coil off, and a read of more
            // than 2000 coils or 125 registers is answered in full. A device that follows the
            // Modbus standard answers both cases with exception code 3.
            if (function == 5)
            {
                coils[address] = count == 0xFF00;
                return request;
            }
            if (address + count > 65536)
                return [1, (byte)(function | 0x80), 2];
            int bytes = function == 1 ? (count + 7) / 8 : count * 2;
            byte[] reply = [1, function, (byte)bytes, .. new byte[bytes]];
            for (int i = 0; i < count; i++)
            {
                if (function == 1)
                    reply[3 + i / 8] |= (byte)((coils[address + i] ? 1 : 0) << i % 8);
                else
                {
                    reply[3 + 2 * i] = (byte)(inputs[address + i] >> 8);
                    reply[4 + 2 * i] = (byte)inputs[address + i];
                }
            }
            return reply;
        }
    }
}
