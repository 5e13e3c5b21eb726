using System;
using System.IO.Ports;
using Modbus.Device;

namespace input_register
{
    class Program
    {
        static void Main(string[] args)
        {
            // die parameter der seriellen schnittstelle
            SerialPort port = new SerialPort();
            port.PortName = "COM1"; // der port an den wir connecten
            port.BaudRate = 115200; // die baudrate (on default 9600)
            port.Parity = Parity.None;
            port.StopBits = StopBits.One;
            port.DataBits = 8; // 8 data bits
            port.Open();

            // hier holen wir uns das master device
            ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(port); // wir holen uns das master device von der serlialmaster klasse

            byte deviceAddress = 1; // ist unsere adresse

            ushort startAddress = 480; // startadresse der input register
            ushort numInputs = 10; // anzahl der register

            // Timeout in milliseconds; a silent device raises an exception caught below.
            master.Transport.ReadTimeout = 300;

            try
            {
                ushort[] inputs = master.ReadInputRegisters(deviceAddress, startAddress, numInputs); // je 2 register ergeben einen float
                // An odd register count would drop the last register.
                float[] analoge_inputs = new float[inputs.Length / 2];
                // BlockCopy copies raw bytes: 10 registers of 2 bytes give 20 bytes, filling 5
                // floats of 4 bytes. The low-address register lands in the low half of each float
                // on a little-endian machine, so the device must send the low word first.
                Buffer.BlockCopy(inputs, 0, analoge_inputs, 0, inputs.Length*2);

                for (int i = 0; i < analoge_inputs.Length; i++) Console.WriteLine(string.Format("AI[{0}] = {1}", i, analoge_inputs[i])); // gibt aus
            }
            catch (Exception hell)
            {
                 Console.WriteLine(hell.Message);
            }

            // Keeps the console open so the output or error stays readable.
            Console.WriteLine("Press enter to exit....");
            Console.ReadLine();
        }
    }
}
