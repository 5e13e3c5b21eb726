// Stand-in for the NModbus4 package (namespace Modbus.Device), which is not served here: only what
// the programs call, speaking real Modbus RTU on a serial port and Modbus TCP on a socket.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    // CRC-16 of Modbus RTU frames, sent low byte first.
    public static class ModbusCrc
    {
        static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        // The body with its CRC after it.
        public static byte[] Append(byte[] body)
        {
            ushort crc = Compute(body, body.Length);
            return [.. body, (byte)crc, (byte)(crc >> 8)];
        }

        // Whether the first length bytes end with the CRC of the bytes before.
        public static bool Check(byte[] frame, int length)
        {
            return length > 2 && Compute(frame, length - 2) == (frame[length - 2] | frame[length - 1] << 8);
        }
    }

    public class ModbusTransport
    {
        internal readonly Stream Stream;
        readonly bool rtu;
        ushort transactionId;

        internal ModbusTransport(Stream stream, bool rtu)
        {
            Stream = stream;
            this.rtu = rtu;
        }

        // In milliseconds, of the port's or the socket's stream.
        public int ReadTimeout
        {
            get { return Stream.ReadTimeout; }
            set { Stream.ReadTimeout = value; }
        }

        // Sends a request body (unit, function, data) and returns the response body.
        internal byte[] Request(byte[] body)
        {
            byte[] reply = new byte[260];
            if (rtu)
            {
                Stream.Write(ModbusCrc.Append(body));
                // Unit, function, then an exception code, a byte count or the first of four echoed bytes.
                Stream.ReadExactly(reply, 0, 3);
                int rest = (reply[1] & 0x80) != 0 ? 2 : reply[1] <= 4 ? reply[2] + 2 : 5;
                Stream.ReadExactly(reply, 3, rest);
                if (!ModbusCrc.Check(reply, 3 + rest))
                    throw new IOException("Bad CRC in the response.");
                return reply[..(1 + rest)];
            }
            // MBAP header: transaction id, protocol 0, length of the body that follows.
            byte[] head = { (byte)(++transactionId >> 8), (byte)transactionId, 0, 0, 0, (byte)body.Length };
            Stream.Write([.. head, .. body]);
            Stream.ReadExactly(reply, 0, 6);
            if (!reply.AsSpan(0, 4).SequenceEqual(head.AsSpan(0, 4)))
                throw new IOException("Wrong transaction id or protocol in the response.");
            int length = reply[4] << 8 | reply[5];
            Stream.ReadExactly(reply, 0, length);
            return reply[..length];
        }
    }

    public abstract class ModbusMaster : IDisposable
    {
        public ModbusTransport Transport { get; protected init; }

        public bool[] ReadCoils(byte unit, ushort start, ushort count)
        {
            byte[] data = Request(unit, 1, start, count, (count + 7) / 8);
            bool[] coils = new bool[count];
            for (int i = 0; i < count; i++)
                coils[i] = (data[i / 8] >> i % 8 & 1) != 0;
            return coils;
        }

        public ushort[] ReadInputRegisters(byte unit, ushort start, ushort count)
        {
            byte[] data = Request(unit, 4, start, count, count * 2);
            ushort[] registers = new ushort[count];
            for (int i = 0; i < count; i++)
                registers[i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
            return registers;
        }

        public void WriteSingleCoil(byte unit, ushort address, bool value)
        {
            Request(unit, 5, address, value ? 0xFF00 : 0, -1);
        }

        public void Dispose()
        {
            Transport.Stream.Dispose();
        }

        // Returns the data after the byte count, or, where byteCount is -1, checks the echo.
        byte[] Request(byte unit, byte function, ushort address, int value, int byteCount)
        {
            byte[] request = { unit, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            byte[] reply = Transport.Request(request);
            if (reply[0] != unit || (reply[1] & 0x7F) != function)
                throw new IOException($"Response from unit {reply[0]} to function {reply[1]}, not unit {unit} and function {function}.");
            if (reply[1] != function)
                throw new IOException($"Function {function} failed with exception code {reply[2]}.");
            if (byteCount < 0 ? !reply.AsSpan().SequenceEqual(request) : reply[2] != byteCount || reply.Length != byteCount + 3)
                throw new IOException($"Function {function}: wrong length or echo in the response.");
            return reply[3..];
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        public static ModbusSerialMaster CreateRtu(SerialPort port) => new() { Transport = new ModbusTransport(port.BaseStream, true) };
    }

    public class ModbusIpMaster : ModbusMaster
    {
        public static ModbusIpMaster CreateIp(TcpClient client) => new() { Transport = new ModbusTransport(client.GetStream(), false) };
    }
}
