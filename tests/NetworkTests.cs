using System.Linq;
using DistributionServer;
using Xunit;

namespace SysazoDDC.Tests
{
    /// <summary>
    /// Share and network helpers on this machine, whose shares \\127.0.0.1\name are the folders /127.0.0.1/name.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Both CheckOrCreateConnection and MapNetworkDrive must report the same status for a
        /// share.
        /// </summary>
        [Theory]
        [InlineData("netconnect", true, 0)]
        [InlineData("netmissing", false, 67)]
        public void ShareConnectsOnlyWhenItExists(string Share, bool bExists, int iStatus)
        {
            if (bExists)
            {
                TestProfile.NewShare(Share);
            }
            Connection ObjConnection = new Connection();
            ErrorDetail ObjErrorDetail = new ErrorDetail();
            string strServer = "";
            // Starts at -1 so the assertion proves the call overwrote it.
            int iLogonStatus = -1;

            Assert.Equal(bExists, ObjConnection.CheckOrCreateConnection("WORKGROUP", "user", "pass", "127.0.0.1", ref strServer, Share, ref iLogonStatus, ref ObjErrorDetail));
            Assert.Equal(iStatus, iLogonStatus);
            Assert.Equal(iStatus, ObjConnection.MapNetworkDrive(@"\\127.0.0.1\" + Share, "Z:", "user", "pass"));
            // After closing, connecting again must give the same result as the first time.
            ObjConnection.CloseConnection("127.0.0.1", @"\" + Share);
            Assert.Equal(bExists, ObjConnection.CheckOrCreateConnection("WORKGROUP", "user", "pass", "127.0.0.1", ref strServer, Share, ref iLogonStatus, ref ObjErrorDetail));
        }

        [Fact]
        public void HostNamesAddressesAndAvailability()
        {
            Connection ObjConnection = new Connection();
            ErrorDetail ObjErrorDetail = new ErrorDetail();

            Assert.True(ObjConnection.bIsIPAddress("127.0.0.1", ref ObjErrorDetail));
            Assert.False(ObjConnection.bIsIPAddress("localhost", ref ObjErrorDetail));
            // GetIPorHost converts in both directions: an address gives a name, and a name gives
            // an address.
            Assert.Equal("localhost", ObjConnection.GetIPorHost("127.0.0.1", ref ObjErrorDetail));
            Assert.Equal("127.0.0.1", ObjConnection.GetIPorHost("localhost", ref ObjErrorDetail));
            Assert.True(ObjConnection.CheckNetAvailability(@"\\127.0.0.1\netconnect", ref ObjErrorDetail));
            Assert.True(ObjErrorDetail.bIsSuccess, ObjErrorDetail.strErrorMessage);
            // The .invalid top-level domain never resolves, so this host is always unavailable.
            Assert.False(ObjConnection.CheckNetAvailability(@"\\no-such-host.invalid\share", ref ObjErrorDetail));
            // The same ErrorDetail is reused, so a failure has to reset bIsSuccess to false.
            Assert.False(ObjErrorDetail.bIsSuccess);
        }

        [Fact]
        public void ServerSharesAreListed()
        {
            TestProfile.NewShare("netlisted");
            DistributedClassification ObjClassifier = new DistributedClassification();

            ObjClassifier.GetClusterSharePath("127.0.0.1");

            // Exactly one entry for the share; its paths follow below.
            UnixShareInfo ObjShare = Assert.Single(ObjClassifier.m_UnixShareInfo, s => s.ShareName == "netlisted");
            Assert.Equal(@"\\127.0.0.1\netlisted", ObjShare.SharePath);
            Assert.Equal("127.0.0.1/netlisted", ObjShare.LogicalPath);
        }

        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData("192.0.2.1", false)]
        public void TempConnectionNeedsTheServer(string Server, bool bExpected)
        {
            TestProfile.NewShare("nettemp");

            Assert.Equal(bExpected, new DistributedClassification().MakeTempConnection(Server, @"WORKGROUP\user", "pass"));
        }
    }
}
