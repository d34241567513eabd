// Stand-in for an SMTP server, written for this project's tests: accepts mail on 127.0.0.1 and keeps each message
// it receives, as sent, in a .eml file. Usage: SmtpSink [port=2525] [folder=<temp>/ixretix-smtp]
using System.Net;
using System.Net.Sockets;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ixretix-smtp");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SMTP sink listening on 127.0.0.1:{port}, keeping messages in {folder}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 127.0.0.1 SMTP sink ready");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                return;
            }
            if (verb != "DATA")
            {
                await writer.WriteLineAsync(verb is "EHLO" or "HELO" or "MAIL" or "RCPT" or "RSET" or "NOOP" ? "250 OK" : "502 Command not implemented");
                continue;
            }
            await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
            var message = new StringBuilder();
            while ((line = await reader.ReadLineAsync()) != null && line != ".")
            {
                message.Append(line.StartsWith('.') ? line.Substring(1) : line).Append("\r\n");
            }
            var file = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
            await File.WriteAllTextAsync(file + ".part", message.ToString(), Encoding.Latin1);
            File.Move(file + ".part", file);
            await writer.WriteLineAsync("250 OK: kept as " + Path.GetFileName(file));
        }
    }
}
