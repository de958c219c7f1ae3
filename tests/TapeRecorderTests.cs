/*
 * Tests the tape recorder plug-in on the stub machine. Each test builds a bus with the recorder,
 * with or without a tape player, and plays blocks into an I/O port through Program.Save. It then
 * checks the player's blocks, the warning on stderr or the file the load manager writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TapeRecorderExample;
using TapeRecorderPlugin;
using Xunit;
using ZXMAK2.Engine;
using ZXMAK2.Hardware.General;

namespace TapeRecorderTests
{
    public class TapeRecorderTests
    {
        // Its last bit is 0, so the block ends 855 T-states after its last byte.
        private static readonly byte[] Data = { 0xFF, 0x48, 0x49, 0x02 };

        /// <summary>
        /// A null tape leaves the bus without a tape player. Init runs every BusInit before any
        /// BusConnect, so the devices must all be added first.
        /// </summary>
        private static BusManager Machine(TapeDevice tape)
        {
            var bus = new BusManager();
            if (tape != null)
                bus.Add(tape);
            bus.Add(new TapeRecorder());
            bus.Init();
            return bus;
        }

        [Fact]
        public void LoadsIntoMachineWithTapePlayer_HooksEvenPortsAndReplacesTapFormat()
        {
            var tape = new TapeDevice();
            var bus = Machine(tape);
            // 0xFF is odd, so this write should reach no even-port hook, and the player stays
            // empty.
            Program.Save(bus, 0xFF, Data, 3220, 1000);
            Assert.Empty(tape.Blocks);

            string file = Path.Combine(Path.GetTempPath(), "empty.tap");
            // The stub's TapSerializer cannot serialize and would throw here, so a zero-length
            // file shows the plug-in's TAP format took its place.
            bus.LoadManager.SaveFileName(file);
            Assert.Equal(0, new FileInfo(file).Length);
        }

        [Fact]
        public void LoadsIntoMachineWithoutTapePlayer_WarnsAndHooksNothing()
        {
            // LogAgent.Warn writes to Console.Error, so stderr is captured here and restored in
            // finally, even if Save throws.
            var error = new StringWriter();
            TextWriter stderr = Console.Error;
            Console.SetError(error);
            try
            {
                // A hooked recorder would fail on the missing tape player once the block ends.
                Program.Save(Machine(null), 0xFE, Data, 3220, 1000);
            }
            finally
            {
                Console.SetError(stderr);
            }
            Assert.Contains("Tape recorder disabled because no Tape Player found", error.ToString());
        }

        [Fact]
        public void RecordsSavedHeaderAndDataBlocks()
        {
            var header = new byte[19];
            // A 19-byte block with flag 0 and type 3 is described as "Bytes" plus the 10-character
            // name.
            header[1] = 3;
            Encoding.ASCII.GetBytes("hello     ").CopyTo(header, 2);
            var tape = new TapeDevice();
            var bus = Machine(tape);
            Program.Save(bus, 0xFE, header, 8064, 1000);
            Program.Save(bus, 0xFE, Data, 3220, 1000);

            Assert.Equal(new[] { header, Data }, tape.Blocks.Select(b => b.TapData));
            Assert.Equal(new[] { "Bytes: hello     ", "Data block, 4 bytes" }, tape.Blocks.Select(b => b.Description));
            // The leading run of 2168 periods is the pilot, so its length must match the
            // pilotCount each block was saved with.
            Assert.Equal(new[] { 8064, 3220 }, tape.Blocks.Select(b => b.Periods.TakeWhile(p => p == 2168).Count()));
        }

        [Fact]
        public void SavesRecordedTapeAsTap()
        {
            string input = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hello.tap");
            string output = Path.Combine(Path.GetTempPath(), "recorded.tap");
            Assert.Equal(0, Program.Main(new[] { input, output }));
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(output));
        }

        [Fact]
        public void AddsBlockOnlyOnceMoreThan70000TStatesPassAfterItsLastByte()
        {
            var tape = new TapeDevice();
            var bus = Machine(tape);
            Program.Save(bus, 0xFE, Data, 3220, 0);
            bus.ExecCycles(70000 - 855);
            // Pre-cycle subscribers run before time advances, so this call checks at 70000
            // T-states past the edge, which is not yet more.
            bus.ExecCycles(1);
            Assert.Empty(tape.Blocks);
            // This call checks at 70001 T-states past the edge, the first check beyond 70000.
            bus.ExecCycles(1);
            Assert.Single(tape.Blocks);
            // Any further time must not add the same block again.
            bus.ExecCycles(100000);
            Assert.Single(tape.Blocks);
        }

        [Fact]
        public void SyncAfterPilotOf1000PulsesStartsNoBlock()
        {
            // On a new machine all 1000 pilot pulses count, the first measured from T-state -1.
            var tape = new TapeDevice();
            Program.Save(Machine(tape), 0xFE, Data, 1000, 1000);
            Assert.Empty(tape.Blocks);
        }
    }
}
