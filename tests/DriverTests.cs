/*
 * Drives the Session wrapper and the static UCIInterop calls against the simulated instruments and
 * checks the status codes, byte counts and values they return. Three helpers open the DSO address,
 * read the 400-byte measurement reply into 50 MeaValue records, and turn one record into a plain
 * number by its Scale exponent. The driver keeps state across sessions, such as the message
 * language, a stored "keep" value and an attached remote, so the class sits in the "driver"
 * collection and each test sets or clears what it relies on.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using uci.Model;
using uci.Model.mea;
using uci.Model.unit;
using Xunit;

namespace uci.Tests
{
    /// <summary>
    /// The library's calls on the uci.dll stand-in, which simulates the instruments in
    /// stubs/uci/devices.txt and holds global state.
    /// </summary>
    [Collection("driver")]
    public class DriverTests
    {
        const string Dso = "[C:DSO][D:DSO-E][T:USB][PID:0x5537][VID:0x4348]";
        // channel 0: 5000 Hz in stubs/uci/devices.txt
        const string Remote = "[T:USB][PID:0x0834][VID:0x5656]";

        static Session OpenDso()
        {
            Session s = new Session();
            // Open returns 0 on success; asserting it here makes a test fail at the open and not
            // on a later call.
            Assert.Equal(0, s.Open(Dso));
            return s;
        }

        static MeaValue[] Measure(Session s)
        {
            byte[] reply = new byte[400];
            // The reply must fill all 400 bytes, 50 records of 8 bytes each (two bool bytes, a
            // 4-byte float and a 2-byte Unit with Pack = 1), and Read returns the number of bytes
            // it wrote.
            Assert.Equal(400, s.Read("mea:all?;", reply));
            MeaValue[] mv = new MeaValue[50];
            Utility.ByteArrayToStructArray(reply, ref mv, 50);
            return mv;
        }

        static double Value(MeaValue m)
        {
            // Scale is an exponent of 1000, so Value 5 with Scale 1 (K) gives 5000, and 2.5 with
            // Scale -1 (m) gives 0.0025.
            return m.Value * Math.Pow(1000, m.Unit.Scale);
        }

        [Fact]
        public void ErrorPathsGiveStatusAndMessage()
        {
            // The language is set through the invalid session handle, and the English message
            // asserted below depends on it.
            UCIInterop.SetAttribute(UCIInterop.InvalidSession, "lang:en-us;", null, 0);
            // The address has no bracketed fields, so the query returns CMD_InvalidFormat and no
            // node count.
            int r = UCIInterop.QueryNodesX("USB:0x5537&0x4348", new Node[2], 2, 2000);
            Assert.Equal((int)UciStatus.CMD_InvalidFormat, r);
            Assert.True(Session.Error(r) && UCIInterop.UCIError(r));
            Assert.Equal("Invalid command format", UCIInterop.GetLastError());
            // An address without a VID field is refused before any device is looked up.
            Assert.Equal((int)UciStatus.Connect_InvalidAddress, new Session().Open("[T:USB][PID:0x5537]"));

            Session s = OpenDso();
            Assert.True(Session.Success(s.Write("CH:1@sel;")) && UCIInterop.UCISuccess(s.Write("CH:0@sel;")));
            Assert.Equal((int)UciStatus.CMD_Unsupported, s.Write("foo;"));
            // A buffer one byte short of the full reply is refused, so callers must size it for
            // all 50 records.
            Assert.Equal((int)UciStatus.Args_MemoryTooSmall, s.Read("mea:all?;", new byte[399]));
            RFileParams rfp = new RFileParams { CMDString = "capture wave:.csv@CH:0@DT:vol;", FilePath = "/nonexistent/w.csv", TimeOut = 2000 };
            Assert.Equal((int)UciStatus.File_BadPath, s.ReadToFile(ref rfp));
            UCIInterop.SetAttribute(UCIInterop.InvalidSession, "lang:zh-Hans;", null, 0);
            // After the switch, the same last error reads in the other language, so the message
            // follows the language in force when it is read.
            Assert.Equal("无效的文件路径", s.GetLastError());
            s.Close();
        }

        [Fact]
        public void TypedValuesRoundTrip()
        {
            Session s = OpenDso();
            DMFRM frm = new DMFRM { MainDisp = "1.000", AuxDisp = "kHz", MainValue = 1, AuxValue = 2, Flags = 3 };
            Assert.Equal(0, s.Write("val:dbl;", 2.5));
            Assert.Equal(0, s.Write("val:int;", -7));
            Assert.Equal(0, s.Write("val:short;", (short)300));
            Assert.Equal(0, s.Write("val:frm;", frm));
            double d;
            int i;
            short h;
            DMFRM back;
            // Each Read returns the byte size of its type: 8 for double, 4 for int, 2 for short
            // and 104 for DMFRM.
            Assert.Equal(8, s.Read("val:dbl?;", out d));
            Assert.Equal(4, s.Read("val:int?;", out i));
            Assert.Equal(2, s.Read("val:short?;", out h));
            Assert.Equal(104, s.Read("val:frm?;", out back));
            Assert.Equal(2.5, d);
            Assert.Equal(-7, i);
            Assert.Equal(300, h);
            Assert.Equal(frm, back);
            s.Close();
        }

        [Fact]
        public void WriteFromFileLoadsCapturedWave()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".csv");
            Session s = OpenDso();
            RFileParams rfp = new RFileParams { CMDString = "capture wave:.csv@CH:0@DT:vol;", FilePath = path, TimeOut = 2000 };
            // ReadToFile returns a positive value on success and leaves the channel 0 capture in
            // the temp file.
            Assert.True(s.ReadToFile(ref rfp) > 0);
            s.Write("CH:1@sel;");
            // Channel 1 is measured before the load, so the assertion below can show that the load
            // is what changes it.
            MeaValue[] before = Measure(s);
            Assert.Equal(1000, s.WriteFromFile("load wave:.csv@CH:1@DT:vol;", path, 2000));
            MeaValue[] loaded = Measure(s);
            s.Write("CH:0@sel;");
            MeaValue[] ch0 = Measure(s);
            // The two frequencies must differ after rounding to one decimal place, or the matches
            // checked next would prove nothing.
            Assert.NotEqual(Value(ch0[(int)MeaParam.Freq]), Value(before[(int)MeaParam.Freq]), 1);
            // element by element: comparing MeaValue itself reads its unaligned float, which
            // crashes the runtime on ARM64
            for (int j = 0; j <= (int)MeaParam.Freq; j++)
                Assert.Equal(Value(ch0[j]), Value(loaded[j]), 1e-3);

            Assert.Equal((int)UciStatus.File_NotFound, s.WriteFromFile("load wave:.csv@CH:1@DT:vol;", path + ".none", 2000));
            File.WriteAllText(path, "time,volts\n0;1\n");
            // The row is separated by semicolons and not commas, so the file is rejected as
            // invalid data.
            Assert.Equal((int)UciStatus.Data_Invalid, s.WriteFromFile("load wave:.csv@CH:1@DT:vol;", path, 2000));
            s.Close();
        }

        [Fact]
        public void OpenRemoteForwardsToSecondInstrument()
        {
            // A remote can only be attached through a session that is already open.
            Assert.Equal((int)UciStatus.Invalid_Session, new Session().OpenRemote(Remote));
            Session s = OpenDso();
            Assert.Equal((int)UciStatus.Device_NoFound, s.OpenRemote("[T:USB][PID:0x1][VID:0x1]"));
            Assert.Equal(0, s.OpenRemote(Remote));
            Assert.Equal(0, s.Write("CH:0@sel;"));
            // Commands now reach the remote instrument, whose channel 0 runs at 5000 Hz, so a
            // reading near 5000 shows the forwarding.
            Assert.InRange(Value(Measure(s)[(int)MeaParam.Freq]), 4990, 5010);
            s.Close();
        }

        [Fact]
        public void QueryAllConnectionsFiltersByPVID()
        {
            // CvtPVID packs the product and vendor ids into one int, the form the PVID filter list
            // takes.
            int[] pvids = { UCIInterop.CvtPVID(0x0834, 0x5656) };
            Pointer list = new Pointer(pvids, 0, pvids.Length);
            QParams q = new QParams { Type = QueryNodeType.USB | QueryNodeType.LAN, PVIDCount = 1, PVIDs = list.Ptr };
            Node[] nodes = new Node[4];
            uint readCnt = 0;
            // Only the device with this PVID matches, so one node comes back although the array
            // has room for four.
            Assert.Equal(1, UCIInterop.QueryAllConnections(ref q, nodes, ref readCnt));
            Assert.Equal(1u, readCnt);
            Assert.Equal("DSO-S", nodes[0].Name);
            Session s = new Session();
            Assert.Equal(0, s.Open(nodes[0].UCIAddr));
            s.Close();
            // Keeps list reachable until after the query, which read the array through list.Ptr.
            GC.KeepAlive(list);
        }

        [Fact]
        public void UnitRefreshScalesUpAndDown()
        {
            PhyValue up = UCIInterop.UnitRefresh(2300, Scale.None, 1000);
            // 2300 at no prefix moves up one step to 2.3 K, and 0.5 m moves down one step to 500
            // u.
            Assert.Equal(2.3, up.Value, 9);
            Assert.Equal(Scale.K, up.Unit);
            PhyValue down = UCIInterop.UnitRefresh(0.5, Scale.m, 1000);
            Assert.Equal(500, down.Value, 9);
            Assert.Equal(Scale.u, down.Unit);
        }

        [Fact]
        public void CloseAndLastCountedSessionReleaseDriver()
        {
            // counted while the finalizer thread drops the ones before: the count must come back to 0
            for (int round = 0; round < 3; round++)
            {
                DropCountedSessions(1000000);
                GC.Collect();
            }
            // All finalizers must have run, bringing the count back to 0, before the driver is
            // used again.
            GC.WaitForPendingFinalizers();
            Session s = OpenDso();
            Assert.Equal(0, s.Write("keep;", 42));
            // Closing s leaves the stored value in place, so the other session below still reads
            // 42.
            s.Close();
            // A closed session refuses calls with Invalid_Session.
            Assert.Equal((int)UciStatus.Invalid_Session, s.Write("keep;", 1));
            Session other = OpenDso();
            int v;
            Assert.Equal(4, other.Read("keep?;", out v));
            Assert.Equal(42, v);
            other.Close();

            // Creating and dropping a single counted session takes the count from 1 back to 0,
            // which clears the driver's state, so "keep?;" is unknown afterwards.
            DropCountedSessions(1);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Session fresh = OpenDso();
            Assert.Equal((int)UciStatus.CMD_Unsupported, fresh.Read("keep?;", out v));
            fresh.Close();
        }

        /// <summary>
        /// Not inlining keeps the new sessions out of the caller's frame, so they are unreachable
        /// once this returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DropCountedSessions(int count)
        {
            for (int i = 0; i < count; i++)
                new Session(true);
        }
    }
}
