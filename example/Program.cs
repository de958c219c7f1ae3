using System;
using System.IO;
using TapeRecorderPlugin;
using ZXMAK2.Engine;
using ZXMAK2.Hardware.General;
using ZXMAK2.Serializers.TapeSerializers;

namespace TapeRecorderExample
{
    // Does the emulator's part: a machine with a tape player and the tape recorder SAVEs every block of
    // IN.tap through port 0xFE, then saves its tape as OUT.tap.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- IN.tap OUT.tap");
                return 1;
            }
            var bus = new BusManager();
            var tape = new TapeDevice();
            bus.Add(tape);
            bus.Add(new TapeRecorder());
            bus.Init();

            byte[] tap = File.ReadAllBytes(args[0]);
            for (int i = 0; i + 2 < tap.Length; )
            {
                var block = new byte[tap[i] | tap[i + 1] << 8];
                Array.Copy(tap, i + 2, block, 0, block.Length);
                i += 2 + block.Length;
                Save(bus, 0xFE, block, block[0] < 4 ? 8064 : 3220, 1000);
            }
            bus.LoadManager.SaveFileName(args[1]);
            foreach (var block in tape.Blocks)
                Console.WriteLine(block.Description);
            return 0;
        }

        // Writes the port as the ROM's SAVE does: at each period's start the level flips (bits 2 and 3
        // together), then the period passes on the CPU.
        public static void Save(BusManager bus, ushort port, byte[] block, int pilotCount, int pauseMs)
        {
            byte value = 0x02;
            foreach (int period in TapSerializer.getBlockPeriods(block, 0, block.Length, 2168, 667, 735, 855, 1710, pilotCount, pauseMs, 8))
            {
                bus.WriteIo(port, value);
                bus.ExecCycles(period);
                value ^= 0x0F;
            }
        }
    }
}
