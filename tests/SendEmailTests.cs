/*
 * Runs the MailKit send action and the Email helper against the in-process SMTP replacement, then
 * checks the .eml files it saves and what the module writes to Console.Error. All tests share one
 * server on a free loopback port and one temporary mail folder through static fields. Each test
 * uses its own recipient addresses, so its messages land in their own folders. The class is also
 * the command service that MEF hands to the action, so the automation commands it runs are queued
 * here for checking. Sends finish in the background, so checks poll through WaitFor.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Net;
using System.Net.Sockets;
using MimeKit;
using Samba.Modules.Email;
using Samba.Modules.Email.Util;
using Samba.Services;
using Samba.Services.Common;
using SmtpReplacement;
using Xunit;

public class SendEmailTests : ICommandExecutionService
{
    const string Account = "me@shop.test", Password = "secret";
    static readonly string MailFolder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Static initializers run in textual order, so MailFolder must stay above this line, because
    /// StartServer hands it to the server.
    /// </summary>
    static readonly int Port = StartServer();
    readonly StringWriter _log = new();
    readonly ConcurrentQueue<(AppState, string, string)> _commands = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh log. The stub logger
    /// writes to Console.Error, which is how the log assertions see module failures.
    /// </summary>
    public SendEmailTests() => Console.SetError(_log);

    void ICommandExecutionService.ExecuteAutomationCommand(AppState appState, string commandName, string commandValue,
        object dataObject, bool background) => _commands.Enqueue((appState, commandName, commandValue));

    [Fact]
    public void ProcessSendsToEveryRecipient()
    {
        var action = Compose();
        Assert.Equal("Send Email (MailKit)", action.ActionName);
        // Data splits only on the first '=', so the CC value keeps its comma-separated list. The
        // server stores one copy per envelope recipient, which is why the BCC address gets a
        // folder even though the saved message has no Bcc header.
        action.Process(Data("to@j2.test", "CC=a@j2.test, b@j2.test", "BCC=bcc@j2.test"), new RuleExecutionContext());
        foreach (var address in new[] { "to@j2.test", "a@j2.test", "b@j2.test", "bcc@j2.test" })
        {
            var message = Receive(address);
            Assert.Equal(Account, message.From.ToString());
            Assert.Equal("to@j2.test", message.To.ToString());
            Assert.Equal("a@j2.test, b@j2.test", message.Cc.ToString());
            Assert.Empty(message.Bcc);
            Assert.Equal("Hi", message.Subject);
            Assert.Equal("Hello", message.TextBody);
        }
    }

    [Fact]
    public void ProcessAttachesTheFileAndDeletesIt()
    {
        var file = Path.GetTempFileName();
        Compose().Process(Data("to@j3.test", "AttachmentFileName=" + file, "DeleteAttachmentAfterSending=true"),
            new RuleExecutionContext());
        Assert.Equal(Path.GetFileName(file), Receive("to@j3.test").Attachments.Single().ContentDisposition.FileName);
        // The file is deleted after the send, which Process does not wait for, so the deletion is
        // polled.
        WaitFor(() => !File.Exists(file));
    }

    [Fact]
    public void ProcessRunsTheCommandOnlyWhenItIsNamed()
    {
        var file = Path.GetTempFileName();
        var action = Compose();
        action.Process(Data("to@j4.test", "AttachmentFileName=" + file, "DeleteAttachmentAfterSending=true"),
            new RuleExecutionContext());
        // Waiting for the deletion makes sure the first send, which named no command, has finished
        // before the second starts. Single below then shows that only the second send queued a
        // command, and since AppState compares by reference, that it passed the same AppState
        // through.
        WaitFor(() => !File.Exists(file));
        var data = Data("to@j4.test", "AutomationCommandName=Done", "AutomationCommandValue=42");
        action.Process(data, new RuleExecutionContext());
        WaitFor(() => !_commands.IsEmpty);
        Assert.Equal((data.AppState, "Done", "42"), _commands.Single());
    }

    [Fact]
    public async Task FromOverrideAndHtmlBodyAreSent()
    {
        await Send("to@rules.test", from: "shop@x.test", html: true);
        var message = Receive("to@rules.test");
        Assert.Equal("shop@x.test", message.From.ToString());
        Assert.Equal("<b>Hi</b>", message.HtmlBody);
    }

    [Fact]
    public async Task BlankPortAndMissingAttachmentAbortTheSend()
    {
        await Send("to@abort.test", port: 0);
        Assert.Contains("Port number = 0", _log.ToString());
        await Send("to@abort.test", attachment: "/missing/report.txt");
        Assert.Contains("File /missing/report.txt not found", _log.ToString());
        // Neither aborted send reached the server, so no folder exists for this recipient.
        Assert.False(Directory.Exists(Path.Combine(MailFolder, "to@abort.test")));
    }

    [Fact]
    public async Task WrongPasswordIsLoggedAndChangesNothing()
    {
        var file = Path.GetTempFileName();
        var commandRan = false;
        await Send("to@denied.test", password: "wrong", attachment: file, command: () => commandRan = true);
        Assert.Contains("AuthenticationException", _log.ToString());
        Assert.False(Directory.Exists(Path.Combine(MailFolder, "to@denied.test")));
        Assert.True(File.Exists(file));
        Assert.False(commandRan);
    }

    [Fact]
    public void MalformedAddressIsLoggedThroughFireAndForget()
    {
        Send("to@@malformed.test").FireAndForget();
        // The returned task is never awaited, yet the parse failure still reaches the log.
        WaitFor(() => _log.ToString().Contains("ParseException"));
    }

    static int StartServer()
    {
        // Port 0 makes the OS pick a free port, and the listener is stopped so the server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server task is discarded and keeps running for the rest of the test process.
        _ = MailFolderStore.Main([port.ToString(), Account, Password, MailFolder]);
        return port;
    }

    IActionType Compose()
    {
        var container = new CompositionContainer(new AssemblyCatalog(typeof(SendEmailMailKit).Assembly));
        // Exporting this instance routes the action's automation commands into _commands.
        container.ComposeExportedValue<ICommandExecutionService>(this);
        return container.GetExportedValues<IActionType>().Single(a => a.ActionKey == "SendEmailMailKit");
    }

    static ActionData Data(string to, params string[] parameters)
    {
        var data = new ActionData { AppState = new AppState() };
        // Extra parameters follow these defaults and replace them by key, because the dictionary
        // indexer overwrites existing entries.
        foreach (var pair in new[] { "AccountEmailAdddress=" + Account, "Password=" + Password,
            "SMTPServerAddress=localhost", "SMTPPort=" + Port, "RecipientAddress=" + to, "Subject=Hi",
            "MessageBody=Hello" }.Concat(parameters).Select(p => p.Split('=', 2)))
            data.ParameterValues[pair[0]] = pair[1];
        return data;
    }

    /// <summary>
    /// The helper is called directly and awaited, so the assertions that follow see the finished or
    /// failed send.
    /// </summary>
    static Task Send(string to, string password = Password, int? port = null, string from = "", bool html = false,
        string attachment = "", Action command = null) =>
        Email.SendEmailAsync(Account, password, "localhost", port ?? Port, false, to, "", "", from, "Hi",
            html ? "<b>Hi</b>" : "Hello", html, attachment, true, command);

    static MimeMessage Receive(string address)
    {
        var folder = Path.Combine(MailFolder, address);
        // Only finished messages match *.eml, because the server writes a .part file first and
        // then renames it.
        WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.eml").Length > 0);
        // Single requires exactly one message per address, which is why each test sends to its own
        // recipients.
        return MimeMessage.Load(Directory.GetFiles(folder, "*.eml").Single());
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, for about ten seconds, and the final assert turns a
        // timeout into a test failure.
        for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }
}
