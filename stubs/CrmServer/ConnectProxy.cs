// Part of the CRM stand-in (see Server.cs): a loopback HTTP proxy that answers CONNECT by tunnelling
// to the stand-in's https listener, whatever host is asked for, so the fixed CRM addresses reach it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CrmServer;

public sealed class ConnectProxy : IDisposable
{
  private readonly TcpListener _listener;
  private readonly int _targetPort;

  public ConnectProxy(int port, int targetPort)
  {
    _targetPort = targetPort;
    _listener = new TcpListener(IPAddress.Loopback, port);
    _listener.Start();
    _ = AcceptAsync();
  }

  private async Task AcceptAsync()
  {
    while (true)
    {
      TcpClient client;
      try
      {
        client = await _listener.AcceptTcpClientAsync();
      }
      catch (ObjectDisposedException)
      {
        return;
      }
      catch (SocketException)
      {
        return;
      }
      _ = TunnelAsync(client);
    }
  }

  private async Task TunnelAsync(TcpClient client)
  {
    using (client)
    {
      var stream = client.GetStream();
      var head = await ReadHeadAsync(stream);
      if (!head.StartsWith("CONNECT "))
      {
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
        return;
      }
      using var target = new TcpClient();
      await target.ConnectAsync(IPAddress.Loopback, _targetPort);
      await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
      var targetStream = target.GetStream();
      // Either side closing ends the tunnel.
      await Task.WhenAny(stream.CopyToAsync(targetStream), targetStream.CopyToAsync(stream));
    }
  }

  /// <summary>
  /// Reads the request line and headers, up to the empty line.
  /// </summary>
  private static async Task<string> ReadHeadAsync(NetworkStream stream)
  {
    var head = new StringBuilder();
    var buffer = new byte[1];
    while (!(head.Length >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
      && await stream.ReadAsync(buffer) == 1)
      head.Append((char)buffer[0]);
    return head.ToString();
  }

  public void Dispose() => _listener.Stop();
}
