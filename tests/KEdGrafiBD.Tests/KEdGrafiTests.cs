using System;
using AppServer;
using Xunit;

namespace KEdGrafiBD.Tests
{
    /// <summary>
    /// Calls KEdGrafi as its COM client does (Set_Appserver, ProgramLogin, then the call) against the
    /// stand-in application server, started on a free loopback port for each test.
    /// </summary>
    public class KEdGrafiTests : IDisposable
    {
        readonly AppServerHost server = new AppServerHost(0);
        readonly KEdGrafi kedgrafi = new KEdGrafi();

        public KEdGrafiTests()
        {
            server.Start();
            kedgrafi.Set_Appserver("127.0.0.1", server.Port.ToString());
        }

        public void Dispose()
        {
            server.Stop();
        }

        [Fact]
        public void ProgramLogin_ReturnsTheServersResult()
        {
            Assert.Equal(0, kedgrafi.ProgramLogin(new object[] { "ana", "clave" }, out object dataOut, out _));
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);
        }
    }
}
