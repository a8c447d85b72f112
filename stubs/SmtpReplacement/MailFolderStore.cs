// Replaces an SMTP server: listens on 127.0.0.1, takes AUTH on a plain connection for one user name and
// password only, and saves each accepted message as an .eml file in a folder per envelope recipient.
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpReplacement;

public class MailFolderStore(string mailFolder) : MessageStore
{
    /// <summary>Arguments: port, user name, password, mail folder. Runs until the process ends.</summary>
    public static Task Main(string[] args)
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])))
                .AllowUnsecureAuthentication().AuthenticationRequired())
            .Build();
        var services = new ServiceProvider();
        services.Add(new DelegatingUserAuthenticator((user, password) => user == args[1] && password == args[2]));
        services.Add(new MailFolderStore(args[3]));
        Console.WriteLine($"Listening on 127.0.0.1:{args[0]}, saving mail under {Path.GetFullPath(args[3])}");
        return new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var message = buffer.ToArray();
        foreach (var recipient in transaction.To)
        {
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(mailFolder, recipient.AsAddress())).FullName,
                Guid.NewGuid() + ".eml");
            // Written under another name first, so that a reader never sees half a message.
            await File.WriteAllBytesAsync(file + ".part", message, cancellationToken);
            File.Move(file + ".part", file);
            Console.WriteLine($"Saved {file}");
        }
        return SmtpResponse.Ok;
    }
}
