/*
 * Runs the SupportServer assembly as a child process through dotnet and exercises two paths
 * against it. The first is the update path: fetching a signed manifest, downloading the installer,
 * and swapping it into an executable with a footer. The second is the live channel, where lines
 * written to the server's standard input arrive as protocol messages at the connected client.
 * StartServer reads standard output until a line starting with "listening", so the tests connect
 * only once the server is up. Each test kills the process tree and deletes its temp directory in
 * finally.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Admin;
using App.Channel;
using App.Events;
using App.Updates;

namespace App.Tests;

/// <summary>The client's channel and update calls against the stand-in server, the technician typing on its console.</summary>
public class SupportServerChannelTests
{
    /// <summary>Starts the stand-in server on a free loopback port; returns it and what it printed before it listened.</summary>
    static (Process Server, string Url, List<string> Printed) StartServer(params string[] args)
    {
        // The URL has no trailing slash and reaches the server through --urls.
        string url = "http://127.0.0.1:" + Loopback.FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // Any extra arguments come after the dll path and the URL, so each test can add its own
        // server options.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "SupportServer.dll"), "--urls", url }.Concat(args)) start.ArgumentList.Add(arg);
        var server = Process.Start(start)!;
        var printed = new List<string>();
        while (server.StandardOutput.ReadLine() is { } line && !line.StartsWith("listening")) printed.Add(line);
        return (server, url, printed);
    }

    [Fact]
    public async Task AnUpdateFromTheServerIsVerifiedDownloadedAndSwappedInWithTheFooter()
    {
        string dir = Loopback.TempDir();
        string installer = Path.Combine(dir, "setup.bin"), exe = Path.Combine(dir, "SelveVik.exe");
        // The installer is 5000 random bytes; that length is used again when the swapped
        // executable is compared.
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(5000));
        File.WriteAllText(exe, "old");
        var (server, url, printed) = StartServer("--installer", installer, "--version", "3.1.0");
        try
        {
            // The verification key is the last space-separated word of the printed line that
            // mentions UpdateSigningKey.
            string key = printed.Single(line => line.Contains("UpdateSigningKey")).Split(' ').Last();
            using var http = UpdateDownloader.CreateHttpClient();
            // The client reports version 3.0, so the server's 3.1.0 counts as newer and a package
            // is returned.
            var package = await UpdateDownloader.FetchManifestAsync(url, "SelveVik", new Version(3, 0), key, http);
            Assert.Equal(new Version(3, 1, 0), package!.Version);
            string staged = ExecutableSwapper.CreateTempFilePath(exe, package.Version, "SelveVik");
            await UpdateDownloader.DownloadPackageAsync(package, staged, null, http);
            var footer = new Footer(url, "org-key", "Brand");
            ExecutableSwapper.ReplaceExecutable("SelveVik", exe, staged, footer);
            // After the swap, the executable's first 5000 bytes equal the installer, and the
            // footer passed to ReplaceExecutable reads back from the same file.
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(exe)[..5000]);
            Assert.Equal(footer, FooterReader.Read(exe));
        }
        finally
        {
            // Kill(true) ends the whole process tree that was started through dotnet.
            server.Kill(true);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task ACheckInGetsACodeAndTheTechniciansLinesArriveAsMessages()
    {
        var (server, url, _) = StartServer();
        string files = Loopback.TempDir();
        try
        {
            // One 20-second token bounds every send and receive, so a message that never comes
            // fails the test instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var channel = await SocketChannel.ConnectAsync(url, timeout.Token);
            // Type writes one console line to the server and returns the next message the client
            // receives, pairing each command with its result.
            async Task<ProtocolMessage?> Type(string line)
            {
                server.StandardInput.WriteLine(line);
                return await channel.ReceiveAsync(timeout.Token);
            }

            await channel.SendAsync(new ClientSession("org-key", "PC1", "anna", "Windows", "1.0.0"), timeout.Token);
            var credentials = Assert.IsType<ClientCredentials>(await channel.ReceiveAsync(timeout.Token));
            // Only the shape of the code is checked: exactly six digits.
            Assert.Matches("^[0-9]{6}$", credentials.Code);

            var request = Assert.IsType<SessionRequest>(await Type("request Tom"));
            Assert.Equal("Tom", request.TechName);
            // The client accepts by the request's SessionId; the message that arrives after
            // "start" equals that acceptance.
            await channel.SendAsync(new SessionAcceptance(request.SessionId, true), timeout.Token);
            Assert.Equal(new SessionAcceptance(request.SessionId, true), await Type("start"));
            Assert.Equal(new AddressedMessage("Technician", "hello there"), await Type("chat hello there"));
            Assert.Equal(new ControlState(true), await Type("control"));
            // After "adminscript", the next two words become Name and Shell, the rest of the line
            // becomes Script, and Admin is true.
            var script = Assert.IsType<Operations.ScriptRunRequest>(await Type("adminscript Flush cmd ipconfig /flushdns"));
            Assert.Equal(("Flush", "cmd", "ipconfig /flushdns", true), (script.Name, script.Shell, script.Script, script.Admin));

            string sent = Path.Combine(files, "notes.txt");
            File.WriteAllText(sent, "from the technician");
            var offer = Assert.IsType<FileTransferInfo>(await Type("file " + sent));
            // 19 is the byte length of "from the technician". The content is then fetched over
            // plain HTTP at the URI built from the offer's TransferId.
            Assert.Equal(("notes.txt", 19L), (offer.Name, offer.Size));
            using (var http = new HttpClient())
                Assert.Equal("from the technician", await http.GetStringAsync(SocketChannel.FileUri(url, offer.TransferId)));

            await channel.SendAsync(new TextMessage2("customer left"), timeout.Token);
            // Only the type of the reply is checked here.
            Assert.IsType<TextMessage2>(await channel.ReceiveAsync(timeout.Token));
            Assert.IsType<EmptyMessage2>(await Type("revoke"));

            // A second check-in with the same org key and machine, made after "revoke", receives
            // EmptyMessage2 instead of credentials.
            using var again = await SocketChannel.ConnectAsync(url, timeout.Token);
            await again.SendAsync(new ClientSession("org-key", "PC1", "anna", "Windows", "1.0.0"), timeout.Token);
            Assert.IsType<EmptyMessage2>(await again.ReceiveAsync(timeout.Token));
        }
        finally
        {
            server.Kill(true);
            Directory.Delete(files, true);
        }
    }
}
