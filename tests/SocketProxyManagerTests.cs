using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using WebProxyControllerLib;
using Xunit;

namespace TimeClock.Tests
{
    public class SocketProxyManagerTests
    {
        [Fact]
        public void Connections_AreNumberedOneToEight_AndReuseClosedNumbersAfterTheLastClosed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            List<TcpClient> clients = new List<TcpClient>();
            SocketProxyManager manager = new SocketProxyManager();
            manager.start_up();
            try
            {
                for (uint expected = 1; expected <= 8; expected++)
                    Assert.Equal(expected, manager.setup_socket(Accept(listener, clients)));
                Assert.Equal(8, manager.numConnectionsInUse());
                Assert.Equal(0u, manager.setup_socket(Accept(listener, clients)));

                manager.close_socket(2);
                manager.close_socket(6);
                Assert.False(manager.connection_exist(6));
                Assert.Equal(6, manager.numConnectionsInUse());
                // The search starts after the last closed number (6) and wraps round to 2.
                Assert.Equal(2u, manager.setup_socket(Accept(listener, clients)));
                Assert.Equal(6u, manager.setup_socket(Accept(listener, clients)));
            }
            finally
            {
                manager.shut_down();
                listener.Stop();
                clients.ForEach(c => c.Close());
            }
        }

        static Socket Accept(TcpListener listener, List<TcpClient> clients)
        {
            TcpClient client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            clients.Add(client);
            return listener.AcceptSocket();
        }
    }
}
