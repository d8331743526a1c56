// Stand-in for a Graylog server (none runs here): a GELF UDP listener that prints each message.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Hosts;

public static class GraylogStandIn
{
    public static async Task Listen(string host, int port, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(host), port));
        while (!cancellationToken.IsCancellationRequested)
        {
            var received = await udp.ReceiveAsync(cancellationToken);
            Console.WriteLine("GELF: " + Encoding.UTF8.GetString(received.Buffer));
        }
    }
}
