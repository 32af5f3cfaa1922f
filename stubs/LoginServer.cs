/*
 * Stand-in for the game's login server, which cannot be had here: a TCP listener on 127.0.0.1 at
 * the game port the manifest hands out. It accepts connections and holds them open until the
 * client closes them; it speaks no protocol.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZentaLix.Stubs {
public sealed class LoginServer : IDisposable {
    private readonly TcpListener listener;
    public LoginServer(int port) {
        listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }
    public void Dispose() { listener.Stop(); }
    private void Accept() {
        while (true) {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
            Console.WriteLine("login server: connection from " + client.Client.RemoteEndPoint);
            new Thread(delegate () { using (client) { byte[] buffer = new byte[4096]; try { while (client.GetStream().Read(buffer, 0, buffer.Length) > 0) { } } catch (Exception) { } } }) { IsBackground = true }.Start();
        }
    }
}
}
