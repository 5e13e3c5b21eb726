/*
 * Polls a Modbus TCP device once a second, reading ten input registers from unit 1 at address 0
 * and printing each. Main tracks an isConnected flag, and any exception prints its message, waits
 * ten seconds and clears the flag so the next pass calls Connect. Connect releases the master and
 * socket held in the shared static fields before opening new ones, and tries only when the WinINet
 * check reports a connection.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Modbus.Device;

namespace ReConnect
{
  class Program
  {
    static TcpClient tcpClient;
    static ModbusIpMaster master;

    static void Main(string[] args)
    {
      // A failed first attempt isn't fatal: the else branch below retries Connect every second
      // until it succeeds.
      bool isConnected = Connect();
      byte slaveID = 1;
      ushort startingAddress = 0;
      ushort numRegisters = 10;

      while (true)
      {
        try
        {
          if (isConnected)
          {
            ushort[] registers = master.ReadInputRegisters(slaveID, startingAddress, numRegisters);
            for (int i = 0; i < registers.Length; i++)
            {
              Console.WriteLine(String.Format("register[{0}] = {1}", i, registers[i]));
            }
          }
          else
          {
            isConnected = Connect();
            Console.WriteLine("Network:"+isConnected);
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.Message);
          Thread.Sleep(10000);
          isConnected = false;
        }
        Thread.Sleep(1000);
      }
    }
   
    private static bool Connect()
    {
      // An unset MODBUS_IP falls back to the literal default; 502 is the standard Modbus TCP port.
      string ip = Environment.GetEnvironmentVariable("MODBUS_IP") ?? "192.168.1.100";
      int port = 502;

      #region close

      // The old master and socket are released first because both static fields are overwritten
      // below.
      if (master != null)
        master.Dispose();

      if (tcpClient != null)
        tcpClient.Close();

      #endregion


      #region Connection

      if (CheckInternet())
      {
        try
        {
          tcpClient = new TcpClient(ip, port);
          master = ModbusIpMaster.CreateIp(tcpClient);
          return true;
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.StackTrace+"==>"+ex.Message);
          return false;
        }
      }
      else
      {
        return false;
      }
      #endregion
    }

    [DllImport("WININET", CharSet = CharSet.Auto)]
    extern static bool InternetGetConnectedState(ref InternetConnectionState lpdwFlags, int dwReserved);

    private enum InternetConnectionState : int
    {
      INTERNET_CONNECTION_MODEM = 0x1,
      INTERNET_CONNECTION_LAN = 0x2,
      INTERNET_CONNECTION_PROXY = 0x4,
      INTERNET_RAS_INSTALLED = 0x10,
      INTERNET_CONNECTION_OFFLINE = 0x20,
      INTERNET_CONNECTION_CONFIGURED = 0x40
    }

    private static bool CheckInternet()
    {
      InternetConnectionState flags =  InternetConnectionState.INTERNET_CONNECTION_LAN;
      // The call writes the current connection flags into flags, but only its boolean result is
      // used.
      return InternetGetConnectedState(ref flags, 0);    
    }


  }
}
