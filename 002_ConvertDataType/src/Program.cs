/*
 * Packs pairs of 16-bit words into 32-bit integers and a float, splits wider values back into
 * words, and prints each result, pausing for Enter. The newdata array is reused, so each BlockCopy
 * overwrites both of its words.
 */
using System;

namespace ConvertDataType
{
    class Program
    {
        static void Main(string[] args)
        {
            UInt16[] dataPack1 = { 0x0004, 0xffff };
            // The shift runs in int, so 0xFFFF << 16 | 4 is -65532, and it stays negative when
            // widened to long.
            long long1 = dataPack1[1] << 16 | dataPack1[0];
            Console.WriteLine(long1.ToString());
            Console.ReadLine();

            UInt16[] dataPack2 = { 25520, 13587 };
            // Casting to uint before widening stops a set top bit from sign-extending. Here 13587
            // << 16 | 25520 gives 890463152.
            ulong ulong2 = (uint)(dataPack2[1] << 16 | dataPack2[0]);
            Console.WriteLine(ulong2.ToString());
            Console.ReadLine();

            UInt16[] dataPack3 = { 65535};
            Console.WriteLine(dataPack3[0].ToString("X4"));
            Console.ReadLine();

            UInt16[] dataPack4 = { 59769, 0x42F6 };
            float[] floatData = new float[dataPack4.Length/2];
            byte[] byteData = new byte[dataPack4.Length * 2];
            // BlockCopy counts in bytes, so four bytes fill one float. On a little-endian machine
            // the low word comes first, giving bits 0x42F6E979.
            Buffer.BlockCopy(dataPack4, 0, floatData, 0, dataPack4.Length * 2);
            Buffer.BlockCopy(dataPack4, 0, byteData, 0, dataPack4.Length * 2);

            // floatData holds one float, so only index 0 prints.
            for (int i = 0; i < floatData.Length; i += 2)
            {
                Console.WriteLine(floatData[i/2].ToString("0.0000"));
                Console.ReadLine();

            }

            //uint指令读出有符号数
            UInt16 ui = 65516;
            // 0xFFEC read as signed is -20.
            short uiToshot = (short)ui;
            Console.WriteLine(uiToshot.ToString());
            Console.ReadLine();

            //Int32 转 UInt16[]
            UInt16[] newdata = new UInt16[2];
            long[] d1 = { -65532 };
            // Copies the long's low four bytes. On a little-endian machine newdata becomes 4 and
            // 65535.
            System.Buffer.BlockCopy(d1, 0, newdata, 0, 4);
            for (int i = 0; i < newdata.Length; i++)
            {
                Console.WriteLine(string.Format("uintData[{0}] = {1}", i, newdata[i]));
            }
            Console.ReadLine();

            //Int64 转 UInt16[]
            ulong[] d2 = { 890463152 };
            // Splits 890463152 back into 25520 and 13587.
            System.Buffer.BlockCopy(d2, 0, newdata, 0, 4);
            for (int i = 0; i < newdata.Length; i++)
            {
                Console.WriteLine(string.Format("uintData[{0}] = {1}", i, newdata[i]));
            }
            Console.ReadLine();

            string hex16 = "FFEC";
            // Int32 has room for 0xFFEC, so this prints 65516, not -20.
            Console.WriteLine(Convert.ToInt32(hex16, 16));
            Console.ReadLine();

            //float 转UInt16[]

            float[] f3 = { 223.456f };
            System.Buffer.BlockCopy(f3, 0, newdata, 0, 4);
            for (int i = 0; i < newdata.Length; i++)
            {
                Console.WriteLine(string.Format("uintData[{0}] = {1}", i, newdata[i]));
            }
            Console.ReadLine();

            //int 转UInt16
            Int16 inte16 = -35;
            // -35 wraps to 65501.
            UInt16 inte = (UInt16)inte16;
            Console.WriteLine(inte.ToString());
            Console.ReadLine();
        }
    }
}
