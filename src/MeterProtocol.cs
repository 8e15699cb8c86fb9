/*
 * Builds command frames for a meter receiver and turns its reply frames into MeterReading objects.
 * Outgoing payloads are built as hex text, usually an address from getMeterAddress plus group or
 * setting bytes. buildFrame then wraps them with an AA start byte, a whole-frame length and a
 * two-byte checksum. Replies pass through listdata to analyzedata, which branches on byte 6 and
 * gives each two-byte reading to parseReading for scaling.
 */
using System;
using System.Collections.Generic;

public class MeterProtocol
{
    private string datamode = "FE";
    private string nodatamode = "Non-FE";

    public MeterProtocol()
    {
    }
    /// <summary>
    /// 指定显示语言
    /// </summary>
    /// <param name="fe">可读语言</param>
    /// <param name="nonfe">不可读</param>
    public void setLanguage(string fe, string nonfe)
    {
        datamode = fe;
        nodatamode = nonfe;
    }

    /// <summary>
    /// msg 执置解析过程的一些状态消息
    /// 收到字节数组解析
    /// 返回集合
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public List<MeterReading> listdata(ref string msg, byte[] bytes)
    {
        return analyzedata(ref msg, bytes);
    }

    /// <summary>
    /// Reply layout as read here: byte 1 is the frame length, bytes 2–5 the address, byte 6 a group
    /// or status code, and bytes 7 onward the data. Byte 6 values of 51–126 or 128–252 return an
    /// empty list and leave msg unchanged.
    /// </summary>
    private List<MeterReading> analyzedata(ref string msg, byte[] bytes)
    {
        List<MeterReading> listdata = new List<MeterReading>();
        try
        {
            if (bytes[6] == 0)
            {
                MeterReading entity = parseReading(bytes);
                listdata.Add(entity);
            }
            else if (bytes[6] > 0 && bytes[6] < 51)
            {
                // Example: a length byte of 13 makes the loop take i = 7 and 9, so bytes 7–10 give
                // two readings and bytes 11–12 are skipped. Every entry gets byte 6 as its
                // datagroup, and a length of 9 or less adds one null instead.
                byte dataLength = bytes[1];
                // Holds the 7 header bytes plus one reading, so parseReading sees the same layout as a
                // single-reading frame.
                byte[] byt = new byte[9];
                Array.Copy(bytes, byt, 7);
                if (dataLength > 9)
                { 
                    for (int i = 7; i < dataLength - 2; i += 2)
                    {
                        // Reusing byt is fine because parseReading's masking of byt[7] is overwritten
                        // on the next pass.
                        byt[byt.Length - 2] = bytes[i];
                        byt[byt.Length - 1] = bytes[i + 1];
                        MeterReading entity = parseReading(byt);
                        listdata.Add(entity);                           
                    }
                }
                else
                {
                    listdata.Add(null);                        
                }
                msg = "read0"; 
            }
            else if (bytes[6] == 0xff)
            {
                // Codes FF, FE and FD carry no reading; each adds a null entry and sets its own
                // msg text.
                listdata.Add(null);
                msg = "read1";
            }
            else if (bytes[6] == 0xfe)
            {
                listdata.Add(null);
                msg = "set1";
            }
            else if (bytes[6] == 0xfd)
            {
                listdata.Add(null);
                msg = "set0";
            }
            else if (bytes[6] == 0x7f)
            {
                // Bytes 2–5 are appended to msg as spaced hex, after whatever msg already held: 12
                // 34 AB CD gives "12 34 AB CD".
                for (int i = 2; i < 6; i++)
                {
                    if (i == 5)
                        msg += bytes[i].ToString("X2");
                    else
                    {
                        msg += bytes[i].ToString("X2") + " ";
                    }   
                }
                listdata.Add(null);
            }
        }
        catch (Exception ex)
        {
            // A failure, such as a reply shorter than the indexes read, appends a null after any
            // readings already added.
            Console.WriteLine("读取错误：" + ex.Message);
            listdata.Add(null);
            msg = "err:" + ex.Message;
        }
        return listdata;
    }

    /// <summary>
    /// Expects the single-reading layout with bytes 2–3 as year and batch, 4–5 as serial and 7–8 as
    /// a signed reading. Byte 7's sign bit is cleared in the array passed in.
    /// </summary>
    private MeterReading parseReading(byte[] bytes)
    {
        MeterReading entity = new MeterReading();
        entity.datagroup = bytes[6];
        // Example: 0x4E 0x21 gives 20001, so meterYear is 2020 and meterBatch 001; two digits or
        // fewer leave both null.
        string data = (((bytes[2] << 8) | bytes[3])).ToString();
        if (data.Length > 2)
        {
            entity.meterYear = "20" + data.Substring(0, 2);
            entity.meterBatch = data.Substring(2, data.Length - 2);
        }
        entity.meterSerialNumber = (((bytes[4] << 8) | bytes[5])).ToString();

        // NegativeFlag ends up 0 or 128; the 15 lower bits form the magnitude, and Value and
        // dataStr never carry the sign.
        int sign = bytes[7] & 128;
        if (sign == 0)
        {
            entity.NegativeFlag = sign;
        }
        else
        {
            entity.NegativeFlag = sign;
            bytes[7] = (byte)(bytes[7] & 127);
        }
        double d = (bytes[7] << 8 | bytes[8]);
        if (d < 1000)
        {
            // Half of the last shown digit is taken off before formatting, offsetting the rounding
            // of F1; zero is formatted unchanged.
            d = d / 10.0;
            if (d > 0)
            {
                entity.dataStr = (d - 0.05).ToString("F1");
            }
            else
            {
                entity.dataStr = d.ToString("F1");
            }

            entity.Unit = "um";
        }
        else
        {
            if (d < 10000)
            {
                // Counts from 1000 to 9999 are still tenths of a micrometre but shown without a
                // decimal, e.g. 1000 gives 100 um.
                d = d / 10.0;
                if (d > 0)
                {
                    entity.dataStr = (d - 0.5).ToString("F0");
                }
                else
                {
                    entity.dataStr = d.ToString("F0");
                }
                
                entity.Unit = "um";
            }
            else if (d < 20000)
            {
                // Counts from 10000 to 19999 become millimetres with two decimals, e.g. 10000
                // gives 1.00 mm.
                d = d / 10000.0;
                if (d > 0)
                {
                    entity.dataStr = (d - 0.005).ToString("f2");
                }
                else
                {
                    entity.dataStr = d.ToString("f2");
                }
                entity.Unit = "mm";
            }
            else
            {
                // Counts from 20000 up to 32767 show ---- while Value still holds the mm figure.
                d = d / 10000.0;
                entity.dataStr = "----";
                entity.Unit = "mm";
            }

        }
        entity.Value = d;
        return entity;
    }

    /// <summary>
    /// 获取采集数据的字节
    /// </summary>
    /// <param name="MeterAddress"></param>
    /// <param name="AddressType"></param>
    /// <param name="Groupstart"></param>
    /// <param name="Groupend"></param>
    /// <returns></returns>
    public static byte[] getDataloggerByte(string MeterAddress, int AddressType, int Groupstart, int Groupend)
    {
        // Returns null for a null or empty address. Both groups are clamped to 1–50 and start is
        // lowered to end if larger.
        if (MeterAddress != null && MeterAddress != "")
        {
            if (Groupstart < 0x01)
            {
                Groupstart = 0x01;
            }
            else if (Groupstart > 0x32)
            {
                Groupstart = 0x32;
            }
            if (Groupend < 0x01)
            {
                Groupend = 0x01;
            }
            else if (Groupend > 0x32)
            {
                Groupend = 0x32;
            }
            if (Groupstart > Groupend)
            {
                Groupstart = Groupend;
            }
            else if (Groupend < Groupstart)
            {
                Groupend = Groupstart;
            }
            // With an address giving eight hex digits and groups 3 and 5, the frame is 10 bytes:
            // AA 0A, four address bytes, 03 05, then two checksum bytes.
            return buildFrame(getMeterAddress(MeterAddress, AddressType) + Groupstart.ToString("x2") + Groupend.ToString("x2"));
        }
        else
        {
            return null;
        }

    }


    /// <summary>
    /// 设置仪表的字节
    /// </summary>
    /// <param name="MeterAddress">仪表地址</param>
    /// <param name="AddressType">地址类型：0为8位十六进制地址，其他为7位数字地址</param>
    /// <param name="Group">数据组</param>
    /// <param name="dataLength">长度</param>
    /// <param name="isShow">是否显示数据</param>
    /// <returns></returns>
    public static byte[] setMeterByte(string MeterAddress, int AddressType, int Group, int dataLength, bool isShow)
    {
        // Group is clamped to 1–51 and sent with its top bit set (81–B3), followed by 00 when
        // isShow is true or 01 when false, then dataLength as one hex pair.
        if (MeterAddress != null && MeterAddress != "")
        {
            if (Group < 0x01)
            {
                Group = 0x01;
            }
            else if (Group > 0x33)
            {
                Group = 0x33;
            }
            string show = "00";
            if (!isShow)
            {
                show = "01";
            }
            return buildFrame(getMeterAddress(MeterAddress, AddressType) + (0x80 + Group).ToString("x2") + show + dataLength.ToString("x2"));
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// 获取接收机硬件地址
    /// </summary>
    /// <returns></returns>
    public static byte[] GetMeterAddress()
    {
        // This payload alone gives the five-byte frame AA 05 7F 01 2E.
        return buildFrame("7F");
    }


    /// <summary>
    /// 获取地址的十六进制字符串
    /// </summary>
    /// <param name="meteraddress"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    private static string getMeterAddress(string meteraddress, int type)
    {
        // Type 0 left-pads to eight hex digits, e.g. ABC becomes 00000ABC. Other types split the
        // first seven decimal digits into 3 and 4 digits, each written as four hex digits: 1234567
        // gives 007B11D7. Shorter addresses pass through, and non-digits make int.Parse throw.
        if (meteraddress != "")
        {
            meteraddress = meteraddress.Replace(" ", "");
            if (type == 0)
            {
                if (meteraddress.Length < 8)
                {
                    for (int i = meteraddress.Length; i < 8; i++)
                    {
                        meteraddress = "0" + meteraddress;
                    }
                }
            }
            else
            {
                if (meteraddress.Length >= 7)
                {
                    string str = meteraddress;
                    if (str.Length > 7)
                    {
                        str = str.Substring(0, 7);
                    }
                    int b1 = int.Parse(str.Substring(0, 3));
                    int b2 = int.Parse(str.Substring(3));
                    string hex2 = b1.ToString("X2");
                    for (int i = hex2.Length; i < 4; i++)
                    {
                        hex2 = "0" + hex2;
                    }
                    string hex3 = b2.ToString("X2");
                    for (int i = hex3.Length; i < 4; i++)
                    {
                        hex3 = "0" + hex3;
                    }
                    meteraddress = hex2 + hex3;
                }
            }
        }

        meteraddress = meteraddress.ToUpper();
        return meteraddress;
    }

    /// <summary>
    /// 把字符串按"AA"字义转换成16进制数组
    /// </summary>
    /// <param name="str">495511</param>
    /// <returns>AA074955110160</returns>
    private static byte[] buildFrame(string str)
    {

        // The input must be an even-length hex string; each pair is summed as one byte value.
        int byteSum = 0;
        int k = 0;
        while (k < str.Length)
        {
            byteSum += (System.Convert.ToByte(str.Substring(k, 2), 16));
            k += 2;
        }
        // Counts the whole frame: start byte, this length byte, payload and two checksum bytes.
        int frameLength = 2 + str.Length / 2 + 2;
        // The sum of 0xAA, the length and the payload bytes is written as four hex digits, high
        // byte first.
        int checksum = 170 + frameLength + byteSum;
        string hex1 = checksum.ToString("X2");
        if (hex1.Length < 4)
        {
            for (k = hex1.Length; k < 4; k++)
            {
                hex1 = "0" + hex1;
            }
        }
        str = "AA" + frameLength.ToString("X2") + str + hex1;
        Console.WriteLine(str);
        byte[] bytes = new byte[str.Length / 2];
        for (int j = 0; j < str.Length; j += 2)
        {
            bytes[j / 2] = System.Convert.ToByte(str.Substring(j, 2), 16);
        }
        return bytes;
    }
}
