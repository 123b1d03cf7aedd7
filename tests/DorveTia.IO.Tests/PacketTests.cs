using System;
using DorveTia.IO.Packet;
using Xunit;

namespace DorveTia.IO.Tests
{
    public class PacketTests
    {
        [Fact]
        public void TimestampRoundTrip()
        {
            var dt = new DateTime(2020, 1, 1);
            long count = PacketHeader.DateTimeToCount(dt);
            Assert.Equal(dt, PacketHeader.MSTimestampToDateTime(count));
        }
    }
}
