// Stand-in for the emulator's engine: its bus, devices, CPU T-state counter and log, only as far as
// the tape recorder plug-in calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using ZXMAK2.Engine.Interfaces;
using ZXMAK2.Engine.Z80;
using ZXMAK2.Entities;
using ZXMAK2.Serializers;

namespace ZXMAK2
{
    public static class LogAgent
    {
        public static void Warn(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace ZXMAK2.Entities
{
    public enum BusDeviceCategory
    {
        Tape = 5
    }

    public abstract class BusDeviceBase
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract BusDeviceCategory Category { get; }
        public abstract void BusInit(IBusManager bmgr);
        public abstract void BusConnect();
        public abstract void BusDisconnect();
    }

    public class TapeBlock
    {
        public List<int> Periods;
        public string Description;
        public byte[] TapData;
        public int TzxId;
    }
}

namespace ZXMAK2.Engine.Z80
{
    public class Z80CPU
    {
        // T-states since start.
        public long Tact { get; set; }
    }
}

namespace ZXMAK2.Engine.Interfaces
{
    public delegate void BusWriteIoProc(ushort addr, byte value, ref bool iorqge);
    public delegate void BusCycleProc(int frameTact);

    public interface IBusManager
    {
        Z80CPU CPU { get; }
        T FindDevice<T>() where T : class;
        void SubscribeWrIo(int mask, int value, BusWriteIoProc proc);
        void SubscribePreCycle(BusCycleProc proc);
        void AddSerializer(FormatSerializer serializer);
    }
}

namespace ZXMAK2.Engine
{
    public class BusManager : IBusManager
    {
        private const int FRAME_TSTATE = 69888;
        // Stands in for the length of one instruction.
        private const int STEP_TSTATE = 4;

        private readonly List<BusDeviceBase> m_devices = new List<BusDeviceBase>();
        private readonly List<Tuple<int, int, BusWriteIoProc>> m_writeIo = new List<Tuple<int, int, BusWriteIoProc>>();
        private readonly List<BusCycleProc> m_preCycle = new List<BusCycleProc>();
        private readonly LoadManager m_loadManager = new LoadManager();

        public Z80CPU CPU { get; } = new Z80CPU();

        public LoadManager LoadManager
        {
            get { return m_loadManager; }
        }

        public void Add(BusDeviceBase device)
        {
            m_devices.Add(device);
        }

        public void Init()
        {
            foreach (var device in m_devices)
                device.BusInit(this);
            foreach (var device in m_devices)
                device.BusConnect();
        }

        public T FindDevice<T>() where T : class
        {
            return m_devices.OfType<T>().FirstOrDefault();
        }

        public void SubscribeWrIo(int mask, int value, BusWriteIoProc proc)
        {
            m_writeIo.Add(Tuple.Create(mask, value, proc));
        }

        public void SubscribePreCycle(BusCycleProc proc)
        {
            m_preCycle.Add(proc);
        }

        public void AddSerializer(FormatSerializer serializer)
        {
            m_loadManager.AddSerializer(serializer);
        }

        // An OUT to an I/O port.
        public void WriteIo(ushort addr, byte value)
        {
            bool iorqge = true;
            foreach (var sub in m_writeIo)
                if ((addr & sub.Item1) == sub.Item2)
                    sub.Item3(addr, value, ref iorqge);
        }

        // Lets tstates T-states pass, calling the pre-cycle subscribers before each instruction.
        public void ExecCycles(long tstates)
        {
            long end = CPU.Tact + tstates;
            while (CPU.Tact < end)
            {
                foreach (var proc in m_preCycle)
                    proc((int)(CPU.Tact % FRAME_TSTATE));
                // Each step here only advances the counter by a fixed 4 T-states and runs no code,
                // unlike the emulator, whose CPU executes real instructions.
                CPU.Tact = Math.Min(CPU.Tact + STEP_TSTATE, end);
            }
        }
    }
}
