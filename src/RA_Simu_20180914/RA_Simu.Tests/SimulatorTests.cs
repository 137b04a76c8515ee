/*
 * Runs the simulator end to end through SimHost, starting a fresh process per test. All tests
 * share port 12000 and so depend on test parallelization being off. Each test sends host commands,
 * which start with "o", and asserts the exact sequence of messages that follow, whose first letter
 * is "a", "e", "n" or "c". The keyboard tests press Ctrl keys with Type and wait for text on the
 * simulator's screen before checking the socket.
 */
using System;
using Xunit;

namespace RA_Simu.Tests
{
    public class SimulatorTests
    {
        /// <summary>ALGN: the wafer is seen (first GPIO event), then clamped and aligned.</summary>
        static void Align(SimHost sim, string cmd, string firstGpio) =>
            sim.Ask(cmd, "aALN1.ALGN:", "eALN1.STAT:10010/0000", firstGpio, "eALN1.GPIO:00000000/000005C0", "eALN1.STAT:10000/0000");

        [Fact]
        public void Start_AnnouncesConnect_AndReconnectsWhenHostCloses()
        {
            using var sim = new SimHost();
            // Closing the host side makes the simulator connect again, and Accept checks that it
            // repeats its CNCT announcement.
            sim.Drop();
            sim.Accept();
            sim.Ask("oALN1.STAT", "aALN1.STAT:10000/0000");
            // With no connection (before Connect, or after the host left) nothing is sent.
            Assert.False(new Communication().Send("eALN1.CNCT"));
        }

        [Fact]
        public void CtrlL_ListsKeys_CtrlQ_Quits()
        {
            using var sim = new SimHost();
            sim.ListKeys();
            sim.Type("\x11", "Quit");
            // After Ctrl-Q the program exits with code 0.
            Assert.Equal(0, sim.WaitExit());
        }

        [Fact]
        public void StatusQueries()
        {
            using var sim = new SimHost();
            sim.Ask("oALN1.STAT", "aALN1.STAT:10000/0000");
            sim.Ask("oALN1.DEQU", "aALN1.DEQU:128");
            sim.Ask("oALN1.DRES", "aALN1.DRES:+040000");
            sim.Send("oALN1.DALN.GTDT[0]");
            var reply = sim.Next();
            Assert.StartsWith("aALN1.DALN:+", reply);
            // Substring(12) skips "aALN1.DALN:+", leaving only the digits, which must lie in 0 to
            // 359999.
            Assert.InRange(int.Parse(reply.Substring(12)), 0, 359999);
            sim.Ask("oALN1.DALN.STDT[0]", "aALN1.DALN:");
            // Without a GTDT or STDT suffix, DALN gets an "n" reply.
            sim.Ask("oALN1.DALN", "nALN1.DALN");
            // EVNT is acknowledged and then reports the current status and GPIO state as events.
            sim.Ask("oALN1.EVNT", "aALN1.EVNT:", "eALN1.STAT:10000/0000", "eALN1.GPIO:00000000/00000000");
            sim.Ask("oALN1.FOOO", "nALN1.FOOO");
        }

        [Fact]
        public void MotionAndStateEvents()
        {
            using var sim = new SimHost();
            sim.Ask("oALN1.INIT", "aALN1.INIT:", "eALN1.STAT:00000/0000", "eALN1.STAT:10000/0000");
            sim.Ask("oALN1.ORGN", "aALN1.ORGN:", "eALN1.STAT:10010/0000", "eALN1.GPIO:00000000/00000000", "eALN1.STAT:11000/0000");
            // After SSPD(5), the last digit of every status carries the speed 5.
            sim.Ask("oALN1.SSPD(5)", "aALN1.SSPD:", "eALN1.STAT:11105/0000", "eALN1.STAT:11005/0000");
            sim.Ask("oALN1.CLMP", "aALN1.CLMP:", "eALN1.STAT:11015/0000", "eALN1.GPIO:00000000/00000140", "eALN1.STAT:11005/0000");
            sim.Ask("oALN1.UCLM", "aALN1.UCLM:", "eALN1.STAT:11015/0000", "eALN1.GPIO:00000000/00000000", "eALN1.STAT:11005/0000");
            sim.Ask("oALN1.PAUS", "aALN1.PAUS:", "eALN1.STAT:11105/0000", "eALN1.STAT:11125/0000", "eALN1.STAT:11025/0000");
            sim.Ask("oALN1.STOP", "aALN1.STOP:", "eALN1.STAT:11125/0000", "eALN1.STAT:11025/0000", "eALN1.STAT:11005/0000");
        }

        [Fact]
        public void AlignAndChipData()
        {
            using var sim = new SimHost();
            // The target D90.5 comes back as 090500, that is 90.5 × 1000.
            Align(sim, "oALN1.ALGN(0,D90.5)", "eALN1.GPIO:00000000/00000040");
            sim.Ask("oALN1.GNCN", "aALN1.GNCN:1");
            sim.Ask("oALN1.GNCH(1)", "aALN1.GNCH:+090500,00001000,00003000");
            // Asking for chip 2 when GNCN reported 1 gives the "c" reply with 0006, while omitting
            // the index gives "n".
            sim.Ask("oALN1.GNCH(2)", "cALN1.GNCH:0006");
            sim.Ask("oALN1.GNCH", "nALN1.GNCH");
        }

        [Fact]
        public void RotationAxis()
        {
            using var sim = new SimHost();
            Align(sim, "oALN1.ALGN(0,D90.5)", "eALN1.GPIO:00000000/00000040");
            sim.Ask("oALN1.ROT1.GPOS", "aALN1.ROT1.GPOS:+000090500");
            // STEP moves relative to the current position: 90500 + 1000 = 91500. EXTD then sets
            // the position outright to -5000.
            sim.Ask("oALN1.ROT1.STEP(1000)", "aALN1.ROT1.STEP:", "eALN1.STAT:10010/0000", "eALN1.STAT:10000/0000");
            sim.Ask("oALN1.ROT1.GPOS", "aALN1.ROT1.GPOS:+000091500");
            sim.Ask("oALN1.ROT1.EXTD(-5000)", "aALN1.ROT1.EXTD:", "eALN1.STAT:10010/0000", "eALN1.STAT:10000/0000");
            sim.Ask("oALN1.ROT1.GPOS", "aALN1.ROT1.GPOS:-000005000");
            sim.Ask("oALN1.ROT1.XXXX", "nALN1.ROT1.XXXX");
        }

        [Fact]
        public void CtrlA_Alarm_CancelsMotionUntilReset()
        {
            using var sim = new SimHost();
            sim.ListKeys();
            sim.Type("\x01", "Input Alarm Code");
            // Pressing Enter with no code leaves the alarm field at 0000.
            sim.Type("\r\x0c", "Ctrl-T: Change rotation type");
            sim.Ask("oALN1.STAT", "aALN1.STAT:10000/0000");
            sim.Type("\x01", "Input Alarm Code");
            sim.Type("12AB\r\x0c", "Ctrl-T: Change rotation type");
            // The typed code 12AB appears as the second field of STAT.
            sim.Ask("oALN1.STAT", "aALN1.STAT:10000/12AB");
            // Under an alarm, ORGN is acknowledged but only the busy event follows, and CLMP gets
            // a "c" reply after its events.
            sim.Ask("oALN1.ORGN", "aALN1.ORGN:", "eALN1.STAT:10010/12AB");
            sim.Ask("oALN1.CLMP", "eALN1.GPIO:00000000/00000000", "eALN1.STAT:11000/12AB", "cALN1.CLMP");
            // RSTA clears the alarm to 0000, after which CLMP is acknowledged normally again.
            sim.Ask("oALN1.RSTA", "aALN1.RSTA:", "eALN1.STAT:11100/0000", "eALN1.STAT:11000/0000");
            sim.Ask("oALN1.CLMP", "aALN1.CLMP:");
        }

        [Fact]
        public void CtrlW_TogglesWafer()
        {
            using var sim = new SimHost();
            sim.ListKeys();
            sim.Type("\x17", "Wafer: Exist");
            // Each wafer toggle also sends a GPIO event to the host.
            Assert.Equal("eALN1.GPIO:00000000/00000040", sim.Next());
            sim.Type("\x17", "Wafer: Not Exist");
            Assert.Equal("eALN1.GPIO:00000000/00000000", sim.Next());
        }

        [Fact]
        public void CtrlD_TogglesChipping()
        {
            using var sim = new SimHost();
            sim.ListKeys();
            sim.Type("\x04", "With chipping");
            Align(sim, "oALN1.ALGN", "eALN1.GPIO:00000000/00000040");
            sim.Send("oALN1.GNCN");
            // With chipping on, GNCN reports between 2 and 10 chips.
            Assert.InRange(int.Parse(sim.Next().Substring("aALN1.GNCN:".Length)), 2, 10);
            sim.Send("oALN1.GNCH(1)");
            Assert.EndsWith(",00001000,00003000", sim.Next());
            sim.Type("\x04", "Without chipping");
            // The second alignment's first GPIO event is 000005C0, the value the first alignment
            // ended with.
            Align(sim, "oALN1.ALGN", "eALN1.GPIO:00000000/000005C0");
            sim.Ask("oALN1.GNCN", "aALN1.GNCN:1");
        }

        [Fact]
        public void CtrlT_ChangesRotationType()
        {
            using var sim = new SimHost();
            sim.ListKeys();
            sim.Type("\x14", "Input Rotation Type");
            sim.Type("0\r", "Rotation Type: CCW");
            // Type 0 (CCW) gives DEQU 0, and type 1 (CW) gives DEQU 128, the same value
            // StatusQueries sees at start.
            sim.Ask("oALN1.DEQU", "aALN1.DEQU:0");
            sim.Type("\x14", "Input Rotation Type");
            sim.Type("1\r", "Rotation Type: CW");
            sim.Ask("oALN1.DEQU", "aALN1.DEQU:128");
        }
    }
}
