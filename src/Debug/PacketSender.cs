/*
 * Builds synthetic packets into a caller's buffer for the IPF writer test form. NewPacket makes a
 * 62-byte packet with a given message id and time; NewGPSPacket makes a 47-byte packet whose id
 * bytes are 0xF1, 0x1F. Both start with a 2-byte length, 2 id bytes, 2 zero bytes and the low 6
 * bytes of the time in BitConverter order, and both return the length to write.
 */
using System;
using DorveTia.IO.Packet;
using DorveTia.IO.Ipf;
namespace DorveTia.IO.Debug
{
    public class PacketSender
    {
        public static int NewGPSPacket(long time, int Latitude, int Longitude, ref byte[] buffer)
        {
            int index;
            byte[] bt;

            // Zeroing all 47 bytes first leaves the tail after the coordinates as zeros; the
            // buffer must hold at least 47 bytes.
            for (int i = 0; i < 47; ++i)
            {
                buffer[i] = 0;
            }
            index = 0;
            buffer[index++] = (byte)47;//0X002F
            buffer[index++] = 0;
            buffer[index++] = (byte)0xF1;//gps
            buffer[index++] = 0X1f;
            bt = BitConverter.GetBytes(time);
            buffer[index++] = 0;
            buffer[index++] = 0;
            for (int i = 0; i < 6; ++i)
            {
                buffer[index++] = bt[i];
            }
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)51;
            buffer[index++] = (byte)52;
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)49;
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)50;
            buffer[index++] = (byte)50;


            double flongitude = Longitude;
            double flo1 = flongitude / 100000;
            string strblon = flo1.ToString("000.00000", System.Globalization.CultureInfo.InvariantCulture);
            if (Longitude >= 0)
                strblon = "+" + strblon;
            // Coordinates are in 1/100000 degree: 8033639 formats as "080.33639", gains a "+" and
            // loses the dot, giving the nine bytes "+08033639". Latitude 2604409 likewise gives
            // the eight bytes "+2604409", so the fields end at offset 39 and bytes 39–46 stay
            // zero.
            char[] clon = strblon.Replace(".", string.Empty).ToCharArray();
            foreach (char chr in clon)
                buffer[index++] = (byte)chr;

            double flatitude = Latitude;
            double flo = flatitude / 100000;
            string strblat = flo.ToString("00.00000", System.Globalization.CultureInfo.InvariantCulture);
            if (Latitude >= 0)
                strblat = "+" + strblat;
            char[] clat = strblat.Replace(".", string.Empty).ToCharArray();
            foreach (char chr in clat)
                buffer[index++] = (byte)chr;
            return 47;
        }
        
        public static int NewPacket(long time, int messageid, ref byte[] buffer)
        {
            int conlen = 62;
            int index = 0;
            byte[] bt;
            bt = BitConverter.GetBytes(conlen);
            // Length and id keep only their two low bytes, so an id above 0xFFFF loses its high
            // bits.
            buffer[index++] = bt[0]; buffer[index++] = bt[1];
            bt = BitConverter.GetBytes(messageid);
            buffer[index++] = bt[0]; buffer[index++] = bt[1];
            bt = BitConverter.GetBytes(time);
            buffer[index++] = 0; buffer[index++] = 0;
            buffer[index++] = bt[0]; buffer[index++] = bt[1]; buffer[index++] = bt[2]; buffer[index++] = bt[3]; buffer[index++] = bt[4]; buffer[index++] = bt[5];
            // Bytes 12 to 61 each hold their own offset as payload, so buffer[12] is 12 and
            // buffer[61] is 61.
            for (int i = index; i < conlen; i++)
            {
                buffer[index++] = (byte)i;
            }
            return conlen;
        }
    }
}
