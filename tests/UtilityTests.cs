/*
 * Checks the Utility helpers that turn byte buffers into structs and back, using hand-built
 * buffers, and that an unopened Session refuses writes.
 */
using System;
using uci;
using uci.Model.mea;
using Xunit;

namespace uci.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void MeasurementReplyParsesInto50Records()
        {
            byte[] reply = new byte[400];
            // slot 49: IsExist, IsValid, 2.5f, Type 3, Scale -1, at the offsets the driver writes
            reply[392] = 1;
            reply[393] = 1;
            BitConverter.GetBytes(2.5f).CopyTo(reply, 394);
            reply[398] = 3;
            reply[399] = 0xff;
            MeaValue[] mv = new MeaValue[50];
            Assert.True(Utility.ByteArrayToStructArray(reply, ref mv, 50));
            Assert.True(mv[49].IsExist && mv[49].IsValid);
            Assert.Equal(2.5f, mv[49].Value);
            Assert.Equal(3, mv[49].Unit.Type);
            Assert.Equal(-1, mv[49].Unit.Scale);
            // Slot 48 stays all zero because the buffer was zeroed.
            Assert.False(mv[48].IsExist);

            MeaValue[] part = new MeaValue[50];
            part[2].IsExist = true;
            // With only 20 bytes for 50 records, part[2] keeps the value set before the call.
            Utility.ByteArrayToStructArray(new byte[20], ref part, 50);
            Assert.True(part[2].IsExist);
        }

        [Fact]
        public void StructBytesRoundTrip()
        {
            DMFRM d = new DMFRM { MainDisp = "1.234", AuxDisp = "kHz", MainValue = 1.234, AuxValue = -2, Flags = 7 };
            byte[] bytes = Utility.StructToBytes(d);
            Assert.Equal(104, bytes.Length);
            DMFRM back = (DMFRM)Utility.BytesToStuct(bytes, typeof(DMFRM));
            Assert.Equal(d, back);
            // A buffer one byte short of 104 gives null and not a struct.
            Assert.Null(Utility.BytesToStuct(new byte[103], typeof(DMFRM)));
        }

        [Fact]
        public void WriteOnUnopenedSessionIsInvalid()
        {
            Session s = new Session();
            Assert.Equal((int)UciStatus.Invalid_Session, s.Write("CH:0@sel;"));
            Assert.Equal((int)UciStatus.Invalid_Session, s.Write("v;", 1.5));
        }
    }
}
