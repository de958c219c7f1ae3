// Stand-in for the emulator's engine: its file formats and tape player, only as far as the tape
// recorder plug-in calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZXMAK2.Engine.Interfaces;
using ZXMAK2.Entities;
using ZXMAK2.Interfaces;
using ZXMAK2.Serializers;
using ZXMAK2.Serializers.TapeSerializers;

namespace ZXMAK2.Interfaces
{
    public interface ITapeDevice
    {
        List<TapeBlock> Blocks { get; }
    }
}

namespace ZXMAK2.Serializers
{
    public abstract class FormatSerializer
    {
        public abstract string FormatExtension { get; }

        public virtual bool CanSerialize
        {
            get { return false; }
        }

        public virtual void Serialize(Stream stream)
        {
            throw new NotSupportedException();
        }
    }

    public class SerializeManager
    {
        private Dictionary<string, FormatSerializer> _formats = new Dictionary<string, FormatSerializer>();

        public void AddSerializer(FormatSerializer serializer)
        {
            string ext = serializer.FormatExtension.ToUpperInvariant();
            if (_formats.ContainsKey(ext))
                throw new ArgumentException("Format already registered: " + ext);
            _formats.Add(ext, serializer);
        }

        public void SaveFileName(string fileName)
        {
            FormatSerializer format;
            string ext = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
            if (!_formats.TryGetValue(ext, out format) || !format.CanSerialize)
                throw new NotSupportedException("Cannot save " + ext + " files");
            using (var stream = new FileStream(fileName, FileMode.Create))
                format.Serialize(stream);
        }
    }

    public class LoadManager : SerializeManager
    {
    }
}

namespace ZXMAK2.Serializers.TapeSerializers
{
    // The built-in TAP format, which can only load.
    public class TapSerializer : FormatSerializer
    {
        private const int TSTATE_PER_MS = 3500;
        private static readonly string[] s_headerTypes = { "Program", "Number array", "Character array", "Bytes" };

        /// <summary>
        /// The tape argument is ignored in this stub, unlike the emulator's TAP serializer, which
        /// loads its blocks into that tape.
        /// </summary>
        public TapSerializer(ITapeDevice tape)
        {
        }

        public override string FormatExtension
        {
            get { return "TAP"; }
        }

        // Pilot, sync1 and sync2, then each bit most significant first as two equal periods, then the pause.
        public static List<int> getBlockPeriods(byte[] block, int offset, int length, int pilot, int sync1, int sync2,
            int zero, int one, int pilotCount, int pauseMs, int bitsInLastByte)
        {
            var periods = new List<int>();
            for (int i = 0; i < pilotCount; i++)
                periods.Add(pilot);
            if (pilotCount > 0)
            {
                periods.Add(sync1);
                periods.Add(sync2);
            }
            for (int i = 0; i < length; i++)
            {
                int bits = i == length - 1 ? bitsInLastByte : 8;
                for (int bit = 0; bit < bits; bit++)
                {
                    int period = (block[offset + i] & (0x80 >> bit)) != 0 ? one : zero;
                    periods.Add(period);
                    periods.Add(period);
                }
            }
            if (pauseMs > 0)
                periods.Add(pauseMs * TSTATE_PER_MS);
            return periods;
        }

        public static string getBlockDescription(byte[] block, int offset, int length)
        {
            if (length == 19 && block[offset] == 0 && block[offset + 1] < s_headerTypes.Length)
                return s_headerTypes[block[offset + 1]] + ": " + Encoding.ASCII.GetString(block, offset + 2, 10);
            return "Data block, " + length + " bytes";
        }
    }
}

namespace ZXMAK2.Hardware.General
{
    // The tape player.
    public class TapeDevice : BusDeviceBase, ITapeDevice
    {
        private readonly List<TapeBlock> m_blocks = new List<TapeBlock>();

        public List<TapeBlock> Blocks
        {
            get { return m_blocks; }
        }

        public override string Name
        {
            get { return "Tape player"; }
        }

        public override string Description
        {
            get { return "Tape player"; }
        }

        public override BusDeviceCategory Category
        {
            get { return BusDeviceCategory.Tape; }
        }

        public override void BusInit(IBusManager bmgr)
        {
            bmgr.AddSerializer(new TapSerializer(this));
        }

        public override void BusConnect() { }
        public override void BusDisconnect() { }
    }
}
