/*
 * Builds the receiver-address and data-logger request frames from the first two arguments and
 * prints them in hex. It then turns each further argument from hex text into bytes, parses it with
 * one shared MeterProtocol, and prints the message and readings.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Prints the request frames for a meter address and parses the reply frames given in hex.
/// Usage: MeterExample.exe ADDRESS ADDRESSTYPE [REPLYHEX ...]
/// </summary>
public class Program
{
    public static int Main(string[] args)
    {
        // Address and address type are both required; with fewer arguments the program prints
        // usage and exits with code 1.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: MeterExample.exe ADDRESS ADDRESSTYPE [REPLYHEX ...]");
            return 1;
        }
        int addressType = int.Parse(args[1]);
        Console.WriteLine("receiver address request: " + Hex(MeterProtocol.GetMeterAddress()));
        // This asks for groups 1 through 50. Hex prints none when the builder returns null, as it
        // does for an empty address.
        Console.WriteLine("data logger request: " + Hex(MeterProtocol.getDataloggerByte(args[0], addressType, 1, 50)));

        MeterProtocol protocol = new MeterProtocol();
        for (int n = 2; n < args.Length; n++)
        {
            string str = args[n].Replace(" ", "");
            // Spaces are stripped first, so "AA 05 7F" and "AA057F" give the same three bytes. An
            // odd trailing digit is dropped by the integer division.
            byte[] bytes = new byte[str.Length / 2];
            for (int j = 0; j < bytes.Length; j++)
            {
                bytes[j] = Convert.ToByte(str.Substring(j * 2, 2), 16);
            }
            string msg = "";
            List<MeterReading> readings = protocol.listdata(ref msg, bytes);
            Console.WriteLine("reply " + Hex(bytes) + ": msg \"" + msg + "\"");
            foreach (MeterReading entity in readings)
            {
                // The parser can put a null entry in the list, as it does for status and error
                // replies.
                if (entity == null)
                {
                    Console.WriteLine("  no reading");
                }
                else
                {
                    Console.WriteLine("  group " + entity.datagroup + ", negative flag " + entity.NegativeFlag + ", " + entity.dataStr + " " + entity.Unit
                        + ", year " + entity.meterYear + ", batch " + entity.meterBatch + ", serial " + entity.meterSerialNumber);
                }
            }
        }
        return 0;
    }

    private static string Hex(byte[] bytes)
    {
        return bytes == null ? "none" : BitConverter.ToString(bytes).Replace("-", " ");
    }
}
