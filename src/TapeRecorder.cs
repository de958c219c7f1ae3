/*
 * Records tape output into TAP blocks. Writes to even I/O ports are watched for changes in bit 3,
 * and the time in CPU tacts between changes is sorted into pilot, sync and bit pulses by a small
 * state machine. Decoded bytes collect in a buffer; once no byte has arrived for more than 70000
 * tacts, the pre-cycle handler turns the buffer into a TapeBlock on the tape device. BusInit
 * subscribes both handlers only when a TapeDevice is found, and it swaps the load manager's TAP
 * serializer for TapWriteSerializer, which saves the device's blocks as length-prefixed records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

using ZXMAK2;
using ZXMAK2.Entities;
using ZXMAK2.Interfaces;
using ZXMAK2.Engine;
using ZXMAK2.Serializers;
using ZXMAK2.Engine.Interfaces;
using ZXMAK2.Engine.Z80;
using ZXMAK2.Serializers.TapeSerializers;
using ZXMAK2.Hardware.General;

namespace TapeRecorderPlugin
{
    public class TapeRecorder : BusDeviceBase
    {

        /// <summary>
        /// Pulse widths in CPU tacts; writePortFE accepts a measured interval within 5% either side
        /// of one of these, so a pilot pulse must lie between 2059.6 and 2276.4 tacts.
        /// </summary>
        private const int PILOT_TSTATE = 2168;
        private const int SYNC1_TSTATE = 667;
        private const int SYNC2_TSTATE = 735;
        private const int ONE_TSTATE = 1710;
        private const int ZERO_TSTATE = 855;


        private enum Tape_Status
        {
            ReadyForPilotTone = 1,
            ReadyForSync1 = 2,
            ReadyForSync2 = 3,
            ReadyForData = 4
        }

        public override string Name
        {
            get { return "Tape recorder"; }
        }
        public override string Description
        {
            get { return "Simple tape (.TAP) recorder (c) Alex Sample"; }
        }
        public override BusDeviceCategory Category
        {
            get { return (BusDeviceCategory)5; }
        }

        private Z80CPU m_cpu;
        private TapeDevice m_tapeDevice;

        public override void BusInit(IBusManager bmgr)
        {
            m_cpu = bmgr.CPU;
            m_tapeDevice = bmgr.FindDevice<TapeDevice>();
            if (m_tapeDevice != null)
            {
                // Mask 0x0001 with value 0 matches every even port, so bit 3 of any even-port
                // write counts as tape output.
                bmgr.SubscribeWrIo(0x0001, 0x0000, this.writePortFE);
                bmgr.SubscribePreCycle(this.busPreCycle);

                // replace TAP serializer
                FieldInfo field;
                // The load manager and its format table are private, so reflection is used to
                // reach them; the existing TAP entry is removed from that table before
                // TapWriteSerializer is added.
                field = typeof(BusManager).GetField("m_loadManager", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
                var loadManager = (LoadManager)field.GetValue(bmgr);
                field = typeof(SerializeManager).GetField("_formats", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
                var formats = (Dictionary<string, FormatSerializer>)field.GetValue(loadManager);
                if (formats.ContainsKey("TAP"))
                    formats.Remove("TAP");
                bmgr.AddSerializer(new TapWriteSerializer(m_tapeDevice));
            }
            else
            {
                LogAgent.Warn("Tape recorder disabled because no Tape Player found");
            }
        }

        /// <summary>
        /// Shared decoder state: writePortFE sets status and fills data, while last_tstate_save
        /// holds the tact of the last completed byte, or -1 when no block is pending.
        /// </summary>
        private Tape_Status status = Tape_Status.ReadyForPilotTone;
        private List<byte> data = new List<byte>();
        private long last_tstate_save = -1;

        private void busPreCycle(int frameTact)
        {
            // A block is built only after a byte was stored and more than 70000 tacts have passed
            // since; a last byte at tact 1,000,000 yields the block at the first pre-cycle after
            // tact 1,070,000.
            if(last_tstate_save<=0 || (m_cpu.Tact-last_tstate_save)<=70000)
            // waiting 70000 T-states
              return;

            // data is non-empty here because last_tstate_save is set only where a byte is added.
            // The count argument is 8064 when the first byte is below 4, otherwise 3220.
            List<int> periods = TapSerializer.getBlockPeriods(data.ToArray(), 0, data.Count, PILOT_TSTATE, SYNC1_TSTATE, SYNC2_TSTATE
                , ZERO_TSTATE, ONE_TSTATE, data[0] < 4 ? 8064 : 3220, 1000, 8);

            m_tapeDevice.Blocks.Add(new TapeBlock()
            {
                Periods = periods,
                Description = TapSerializer.getBlockDescription(data.ToArray(), 0, data.Count),
                TapData = data.ToArray(),
                TzxId = -1
            });

            // Resetting both lets the next decoded byte start a new block.
            data.Clear();
            last_tstate_save = -1;

        }

        public override void BusConnect() { }
        public override void BusDisconnect() { }

        private byte last_tape_bit = 0x00;
        private long last_tstate = -1;
        private int pilot_count = 0;

        private void writePortFE(ushort addr, byte value, ref bool iorqge)
        {

            // Only bit 3 of the written value (0x08) is taken as the cassette output level.
            byte tape_bit = ((value & 0x08) == 0x08) ? (byte)0x01 : (byte)0x00;

            // Only level changes are timed; repeated writes with the same bit 3 value change
            // nothing.
            if (tape_bit != last_tape_bit)
            {

                long delta = m_cpu.Tact - last_tstate;

                if (delta > PILOT_TSTATE * 0.95 && delta < PILOT_TSTATE * 1.05)
                    pilot_count++;
                else if (delta > SYNC1_TSTATE * 0.95 && delta < SYNC1_TSTATE * 1.05)
                {
                    // A sync1-width interval is accepted only after more than 1000 pilot-width
                    // intervals, whatever the current status.
                    if (pilot_count > 1000)
                        status = Tape_Status.ReadyForSync2;
                }
                else if (status == Tape_Status.ReadyForSync2 && delta > SYNC2_TSTATE * 0.95 && delta < SYNC2_TSTATE * 1.05)
                {
                    // Entering data state restarts the byte assembler and drops bytes of any block
                    // not yet saved.
                    status = Tape_Status.ReadyForData;
                    received_bits_count = 0;
                    received_byte = 0;
                    data.Clear();
                }
                else if (status == Tape_Status.ReadyForData)
                {
                    // After an unknown pulse width the state goes back to waiting for pilot and no
                    // bit is shifted in.
                    byte bit = 0;
                    if (delta > ONE_TSTATE * 0.95 && delta < ONE_TSTATE * 1.05)
                        bit = 1;
                    else if (delta > ZERO_TSTATE * 0.95 && delta < ZERO_TSTATE * 1.05)
                        bit = 0;
                    else
                    {
                        status = Tape_Status.ReadyForPilotTone;
                        pilot_count = 0;
                    }

                    // Each bit spans two intervals, and only the one ending on a rising edge is
                    // shifted in, judged by its own width. Bits arrive most significant first:
                    // 1,0,1,0,0,0,0,0 gives 0xA0.
                    if (tape_bit==0x01 && status == Tape_Status.ReadyForData)
                    {
                        received_bits_count++;
                        received_byte = (byte)((received_byte << 1) | bit);
                        if (received_bits_count == 8)
                        {
                            data.Add(received_byte);
                            last_tstate_save = m_cpu.Tact;
                            received_bits_count = 0;
                            received_byte = 0;
                        }
                    }


                }
                else
                {
                    // Any other interval outside data state returns to waiting for pilot and
                    // clears the pilot count.
                    status = Tape_Status.ReadyForPilotTone;
                    pilot_count = 0;
                }

                last_tstate = m_cpu.Tact;
                last_tape_bit = tape_bit;
            }

        }

        private int received_bits_count = 0;
        private byte received_byte = 0x00;

    }


    public class TapWriteSerializer : TapSerializer
    {

        private ITapeDevice _tape;

        public override bool CanSerialize
        {
            get
            {
                return true;
            }

        }

        public TapWriteSerializer(ITapeDevice tape):base(tape)
        {
            this._tape = tape;
        }

        /// <summary>
        /// Each block becomes a little-endian 16-bit length followed by its TapData; a 19-byte
        /// block is written as 0x13, 0x00 and then its 19 bytes.
        /// </summary>
        public override void Serialize(Stream stream)
        {
            foreach (TapeBlock block in _tape.Blocks)
            {
                int n = block.TapData.Length;
                stream.WriteByte((byte)(n % 256));
                stream.WriteByte((byte)(n / 256));
                stream.Write(block.TapData, 0, n);
            }
        }


    }


}
