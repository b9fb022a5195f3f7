/*
 * Receives UDP datagrams from one weighing device port, cuts them into checksummed frames and
 * raises onParseComplete once per valid frame. The constructor attaches the parser to a UDPClient,
 * binds the port and starts it; each datagram goes to FromBytesNormal or FromBytesFast according
 * to the message type flag. Bytes left after the last whole frame are kept in TailMsg and
 * prepended to the next datagram, so a frame split across two datagrams is still decoded. Counter
 * and LostPkt accumulate over the receiver's life, and fast frames are widened into normalMsg so
 * subscribers see one type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Calibrator
{
    /// <summary>
    /// Структура данных от весоизмерительного датчика (МСИ-Д410) в режиме автоматической выдачи данных (Стандартный формат).
    /// </summary>
    public class ScalesReceiver
    {
        /// <summary>
        /// Normal frame: header, temperature, four strain readings of two bytes each and a checksum
        /// byte, 1+2+8+1 = 12.
        /// </summary>
        private const ushort DATA_BYTES_COUNT_UDP_Single = 12;
        private const ushort DATA_BYTES_COUNT_UDP_Single_1D = 5;//1+2+2+0+1 Header+Tenzo+Temp+zero+Ending
        
        UDPClient reciever; // Приемник
        ushort port; //опрашиваемый порт

        /// <summary>
        /// Bytes after the last whole frame of the previous datagram, always shorter than one frame
        /// when a parse ends.
        /// </summary>
        private byte[] TailMsg = new byte[0];

        /// <summary>
        /// Frames that passed the checksum since construction, across all datagrams.
        /// </summary>
        private uint Counter=0;

        private uint LostPkt = 0;

        bool reciever_message_type=true;//Normal stream =true (такой у нас есть);  alternative-fast=false (такой я не видел) 

        /// <summary>
        /// A value of -1 means no header has been seen yet, so the first message counts no loss.
        /// </summary>
        int prevDataHeader = -1;



        /// <summary>
        /// id is the device id derived from a port, counter the running number of this frame, lost
        /// the loss total at that moment.
        /// </summary>
        public delegate void MethodParse(ushort id, normalMsg data, uint counter, uint lost);

        public event MethodParse onParseComplete;

        /// <summary>
        /// Create and start reciever object
        /// </summary>
        public ScalesReceiver(ushort _port, bool _type)
        {            
            reciever_message_type = _type;
            port = _port;
            reciever = new UDPClient();
            // If binding fails the error is only logged; the object is still built and End can
            // still be called on it.
            try
            {
                // The handler is attached before Start, so no datagram arrives without a parser.
                reciever.onReceive += reciever_parcseMsg;
                reciever.Init(_port);
                reciever.Start();
                Log.Show("Create reciever on port " + _port.ToString());

            }
            catch (Exception e)
            {
                Log.Show("Error: port " + _port.ToString() + " is busy.\n"+e.Message);
            }
            
          
        }

        

        /// <summary> Destroy scales reciever object
        /// 
        /// </summary>
        public void End()
        {
            // reciever is set to null at the end, so a second call does nothing.
            if (reciever != null)
            {
                Log.Show("killing reciever on port " + port.ToString());
                reciever.Stop();
                reciever.onReceive -= reciever_parcseMsg;
                reciever.Close();
                reciever = null;
            }
        }

        public uint GetCounter()
        {
            return Counter;
        }
        public uint GetLostPktCount()
        {
            return LostPkt;
        }
        /// <summary>
        /// От сырых байт - в список нормальных сообщений
        /// </summary>
        private List<normalMsg> FromBytesNormal (byte[] bytes)
        {
            List<normalMsg> datas = new List<normalMsg>();//список...

            int pos = 0;//позиция в переданном массиве

            // The combined array is longer than the datagram when a tail was kept; all offsets
            // below index into it.
            bytes = Combine(TailMsg, bytes);//добавим то что пришло с хвостом от прошлого раза

            while (pos + DATA_BYTES_COUNT_UDP_Single <= bytes.Length)
            {
                normalMsg msg = new normalMsg();

                msg.Header = bytes[pos];
                // Two-byte fields are read in the machine's byte order, which is little-endian on
                // x86 and x64.
                msg.Temp0 = BitConverter.ToUInt16(bytes, 1 + pos);

                msg.Tenzo0 = BitConverter.ToUInt16(bytes, 3 + pos);
                msg.Tenzo1 = BitConverter.ToUInt16(bytes, 5 + pos);
                msg.Tenzo2 = BitConverter.ToUInt16(bytes, 7 + pos);
                msg.Tenzo3 = BitConverter.ToUInt16(bytes, 9 + pos);

                msg.Ending = bytes[11 + pos];


                // The checksum covers the first 11 bytes: a frame with header 5, temperature bytes
                // 16 and 0 and all other bytes 0 must end with 21.
                byte hash = getHash(bytes, pos, 11);
                
                // On a match the whole frame is consumed; otherwise pos moves by one byte and the
                // next offset is tried, which regains frame alignment after stray or lost bytes.
                if (hash == msg.Ending)//if CRC ok - message content validated
                {
                    datas.Add(msg);
                    pos += DATA_BYTES_COUNT_UDP_Single; //next portion
                    Counter++;
                    // Adds the headers skipped since the previous message. The sender's 8-bit
                    // header wraps at 256, so headers 255 then 2 add 2.
                    if (prevDataHeader >= 0)
                        LostPkt += (byte)(msg.Header - prevDataHeader - 1);
                    prevDataHeader = msg.Header;
                }
                else
                {
                    //wrong hash detected
                    pos++;//test next position
                }

            }
            // The loop stops once fewer than 12 bytes remain after pos, so at most 11 bytes carry
            // over.
            int tail_size = bytes.Length - pos;
            TailMsg = new byte[tail_size];
            for (int k = 0; k < (tail_size); k++)//save tail for next iteration
            {
                TailMsg[k] = bytes[pos + k];
            }

            return datas;


        }

        /// <summary>
        /// Same scan as FromBytesNormal for 5-byte fast frames with a 4-byte checksum. Loss counts
        /// only when the header grows: after 10, header 13 adds 2, while a wrap such as 255 then 2
        /// adds nothing.
        /// </summary>
        private List<fastMsg> FromBytesFast(byte[] bytes)
        {
            List<fastMsg> datas = new List<fastMsg>();//список...

            int pos = 0;//позиция в переданном массиве

            bytes = Combine(TailMsg, bytes);//добавим то что пришло с хвостом от прошлого раза

            while (pos + DATA_BYTES_COUNT_UDP_Single_1D <= bytes.Length)
            {

                fastMsg msg = new fastMsg();

                msg.Header = bytes[pos];
                msg.Tenzo = BitConverter.ToUInt16(bytes, 1 + pos);
                // Temperature is one byte here; reciever_parcseMsg multiplies it by 4.
                msg.Temp = bytes[3 + pos];
                msg.Ending = bytes[4 + pos];

                byte hash = getHash(bytes, pos, 4);

                if (hash == msg.Ending)//if CRC ok - message content validated
                {
                    datas.Add(msg);
                    pos += DATA_BYTES_COUNT_UDP_Single_1D; //next portion
                    Counter++;
                    
                    if (prevDataHeader < 0)
                    {
                        prevDataHeader = msg.Header;
                    }
                    else
                    {
                        if (msg.Header > prevDataHeader)
                        {
                            int d = msg.Header - prevDataHeader - 1;

                            if (d > 0)
                            {
                                LostPkt += (uint)d;
                            }
                        }

                        prevDataHeader = msg.Header;
                    }
                }
                else
                {
                    //wrong hash detected
                    pos++;//test next position
                }

            }
            int tail_size = bytes.Length - pos;
            TailMsg = new byte[tail_size];
            for (int k = 0; k < (tail_size); k++)//save tail for next iteration
            {
                TailMsg[k] = bytes[pos + k];
            }

            return datas;
        }

        /// <summary>
        /// Returns a new array holding first followed by second; with an empty tail it is just a
        /// copy of second.
        /// </summary>
        private byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }

        /// <summary>
        /// Sums with byte arithmetic, which wraps modulo 256 in the default unchecked context: 200
        /// + 100 gives 44.
        /// </summary>
        private byte getHash(byte[] bytesToCalc, int from,int length)
        {            
            byte sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum += bytesToCalc[from + i];
            }                    
            return sum;
        }

        /// <summary>
        /// Перепаковка данных (сырых)
        /// </summary>
        private void reciever_parcseMsg(byte[] message, string host, int portSent, int portLocal)
        {
            try
            {
                // ii counts down through the parsed frames so each reports its own running number:
                // with three frames and Counter at 10 after parsing, they get 8, 9 and 10.
                uint ii;
                ushort prt;
                if (reciever_message_type == true)
                {                    
                    List<normalMsg> datas = FromBytesNormal(message);      
                    ii = (uint)datas.Count;
                    foreach (normalMsg msg in datas)
                    {
                        ii--;
                        // The device id comes from the sender's port, or from the local port when
                        // the sender's port is above 40000; port 7130 gives id 4.
                        prt = (ushort)portSent;
                        if (prt > 40000)
                            prt = (ushort)portLocal;

                        if (onParseComplete != null)
                        {
                            onParseComplete.Invoke((ushort)(prt - ScalesConfigLoader.PORT_BASE), msg, Counter - ii, LostPkt);
                        }
                    }

                }
                else //alt reciever parser
                {
                    List<fastMsg> datas = FromBytesFast(message);
                    ii = (uint)datas.Count;
                    foreach (fastMsg msg in datas)
                    {
                        ii--;

                        normalMsg nmsg = new normalMsg();

                        nmsg.Header = msg.Header;
                        // Multiplying by 4 puts the one-byte count on the two-byte temperature
                        // scale of normal frames; the single strain value goes to Tenzo0 and the
                        // other three are zero.
                        nmsg.Temp0 = (ushort)(msg.Temp * 4);
                        nmsg.Tenzo0 = msg.Tenzo;
                        nmsg.Tenzo1 = 0;
                        nmsg.Tenzo2 = 0;
                        nmsg.Tenzo3 = 0;

                        if (onParseComplete != null)
                        {
                            // Fast frames take the id from this receiver's own port, not from the
                            // sender.
                            onParseComplete.Invoke((ushort)(port - ScalesConfigLoader.PORT_BASE), nmsg, Counter - ii, LostPkt);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception, including one thrown by a subscriber, ends delivery for the rest
                // of this datagram and is only logged; the counters keep the frames already
                // parsed.
                Log.Show("reciever_parcseMsg error: " + e.Message);
            }
        }

        /// <summary>
        /// Converts a 10-bit ADC reading of a thermistor divider to Celsius with the Beta equation:
        /// R = Rt0 / (1023 / t - 1), then 1/T = ln(R / R0) / B + 1 / (t0 + 273.15) in kelvin.
        /// Reading 512 gives R ≈ 10020 Ω, T ≈ 298.105 K, 24.955 °C, floored to 24.9.
        /// </summary>
        public static float convertTemp(int t)
        {
            //calc temp sensor
            uint b = 3950;
            uint R0 = 10000;
            uint Rt0 = 10000;
            uint t0 = 25;

            try
            {

                double val = (1023.0 / t) - 1.0;
                val = Rt0 / val; //R
                double vol = val / R0;
                vol = Math.Log(vol);
                vol = vol / b; //1/T0
                vol = vol + (1 / (t0 + 273.15));
                vol = 1 / vol;
                vol = vol - 273.15;
                // A NaN result, as from a reading above 1023 that makes the resistance negative,
                // reaches the catch and returns -273.15.
                if (!Double.IsNaN(vol))
                {
                    // Floors to one decimal, so 24.955 becomes 24.9 and negative values move down:
                    // -3.41 becomes -3.5.
                    return (float)Math.Floor(vol * 10) / 10; //Round temp
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                return -273.15f;
            }

        }

        /// <summary>
        /// Pack = 1 gives a marshaled layout with no padding, 12 bytes, matching the offsets read
        /// in FromBytesNormal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class normalMsg
        {
            public byte Header; //0
                                /// <summary>
                                /// Температура в условных попугаях 0=-275, выше выше температура окружающей среды
                                /// </summary>
            public ushort Temp0; //1
                                 /// <summary>
                                 /// 1-3 Показания тензодатчиков
                                 /// </summary>
            public ushort Tenzo0;//3
            public ushort Tenzo1;//5
            public ushort Tenzo2;//7
            public ushort Tenzo3;//9
                                 /// <summary>
                                 ///  Сумма
                                 /// </summary>
            public byte Ending;//11

        }

        /// <summary>
        /// Marshaled layout of the 5-byte fast frame: Tenzo in bytes 1 and 2, Temp in byte 3 and
        /// the checksum in byte 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class fastMsg
        {

            public byte Header;//0
                                /// <summary>
                                /// сумма тензоизмерений за 1 сигнал с центра риммы
                                /// </summary>
            public ushort Tenzo;//1-3
                                /// <summary>
                                /// //raw temp count (Value*4)
                                /// </summary>
            public byte Temp;//3
                             
            public byte Ending;//4

        }



    }
}
