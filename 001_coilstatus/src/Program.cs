/*
 * Opens a serial port, sets coil 22 on slave 1 over Modbus RTU, then reads back ten coils starting
 * at address 20 and prints them.
 */
using System;
using System.IO.Ports;
using Modbus.Device;

namespace coil_status
{
    class Program
    {
        static void Main(string[] args)
        {
            SerialPort port = new SerialPort();

            // default serial settings
            port.PortName = "COM1";
            port.BaudRate = 115200;
            port.Parity = Parity.None;
            port.StopBits = StopBits.One;
            port.DataBits = 8;
            port.Open();

            // create modbus master
            ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(port);

            byte slaveID = 1;
            ushort startAddress = 22;
            bool state = true;

            // This write sits outside the try block, so a failure here ends the program unhandled.
            master.WriteSingleCoil(slaveID, startAddress, state);

            ushort address = 20;
            ushort coilNum = 10;
            // The timeout is in milliseconds and covers the read below.
            master.Transport.ReadTimeout = 300;
            try
            {
                bool[] results = master.ReadCoils(slaveID, address, coilNum);
                // Index i is an offset from address, so DO[i] is coil 20+i, and the coil written
                // above shows as DO[2].
                for (int i = 0; i < results.Length; i++)
                {
                    Console.WriteLine(String.Format("DO[{0}] = {1}", i, results[i]));
                }
            }
            catch (Exception er)
            {
                Console.WriteLine(er.Message);
            }

            Console.WriteLine("Press enter to exit....");
            Console.ReadLine();
        }
    }
}
