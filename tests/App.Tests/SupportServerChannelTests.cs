using System.Diagnostics;
using a;
using Admin;
using App.Events;
using App.Updates;

namespace App.Tests;

/// <summary>The client's channel against the stand-in server, the technician typing on its console.</summary>
public class SupportServerChannelTests
{
    [Fact]
    public async Task ACheckInGetsACodeAndTheTechniciansLinesArriveAsMessages()
    {
        string url = "http://127.0.0.1:" + Loopback.FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "SupportServer.dll"), "--urls", url }) start.ArgumentList.Add(arg);
        using var server = Process.Start(start)!;
        try
        {
            while (server.StandardOutput.ReadLine() is { } line && !line.StartsWith("listening")) { }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var channel = await SocketChannel.ConnectAsync(url, timeout.Token);
            async Task<ProtocolMessage?> Type(string line)
            {
                server.StandardInput.WriteLine(line);
                return await channel.ReceiveAsync(timeout.Token);
            }

            await channel.A(new ClientSession("org-key", "PC1", "anna", "Windows", "1.0.0"), timeout.Token);
            var credentials = Assert.IsType<ClientCredentials>(await channel.ReceiveAsync(timeout.Token));
            Assert.Matches("^[0-9]{6}$", credentials.Code);

            var request = Assert.IsType<SessionRequest>(await Type("request Tom"));
            Assert.Equal("Tom", request.TechName);
            await channel.A(new SessionAcceptance(request.SessionId, true), timeout.Token);
            Assert.Equal(new SessionAcceptance(request.SessionId, true), await Type("start"));
            Assert.Equal(new AddressedMessage("Technician", "hello there"), await Type("chat hello there"));
            Assert.Equal(new ControlState(true), await Type("control"));
            var script = Assert.IsType<Operations.ScriptRunRequest>(await Type("adminscript Flush cmd ipconfig /flushdns"));
            Assert.Equal(("Flush", "cmd", "ipconfig /flushdns", true), (script.Name, script.Shell, script.Script, script.Admin));

            await channel.A(new TextMessage2("customer left"), timeout.Token);
            Assert.IsType<TextMessage2>(await channel.ReceiveAsync(timeout.Token));
            Assert.IsType<EmptyMessage2>(await Type("revoke"));

            using var again = await SocketChannel.ConnectAsync(url, timeout.Token);
            await again.A(new ClientSession("org-key", "PC1", "anna", "Windows", "1.0.0"), timeout.Token);
            Assert.IsType<EmptyMessage2>(await again.ReceiveAsync(timeout.Token));
        }
        finally
        {
            server.Kill(true);
        }
    }
}
