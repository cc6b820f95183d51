/*
 * Sends real mail through SendEmailActivity to a local aiosmtpd server and inspects the raw
 * messages it stores. SmtpServer is an xUnit class fixture created once for all SendTests. It
 * picks a free loopback port, starts aiosmtpd with a Mailbox handler writing into a fresh temp
 * folder, and waits until the port accepts connections. Because the server is shared, each test
 * gives its message a distinct Subject, and Received expects exactly one stored message with it.
 * The cases are a synchronous send with CC, Bcc, HTML and an attachment, an asynchronous send
 * reported through SendComplete, and sends that must end Faulting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using System.Workflow.ComponentModel;
using Xunit;

namespace JallaRia.AlvaVo.Tests
{
    /// <summary>
    /// Debian's aiosmtpd on a free loopback port; each message it receives is one file in Folder/new.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        private readonly Process process;

        public SmtpServer()
        {
            // Port 0 makes the system choose a free port. The listener is stopped at once so
            // aiosmtpd can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Folder = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid());
            // -n keeps aiosmtpd from trying to drop privileges and -l sets the listen address. -c
            // names the Mailbox handler, which takes the folder as a maildir.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + Folder) { UseShellExecute = false });
            // The loop polls every 100 ms. The exception filter catches failures while tries is 0
            // to 99, so the 101st failure escapes and the fixture fails after about ten seconds.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    // The first successful connection proves the server is listening; the client
                    // is disposed on return.
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        public string Folder { get; }

        public string[] Messages()
        {
            var inbox = Path.Combine(Folder, "new");
            // Before the first delivery the maildir's new folder may not exist, which gives an
            // empty list rather than an exception.
            return Directory.Exists(inbox) ? Directory.GetFiles(inbox).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Dispose()
        {
            // The process is killed and awaited before the folder is deleted, so the server no
            // longer writes into it.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class SendTests : IClassFixture<SmtpServer>
    {
        private readonly SmtpServer server;

        public SendTests(SmtpServer server)
        {
            this.server = server;
        }

        private SendEmailActivity NewActivity(string subject)
        {
            // Under Mono a send needs a user name and password: without them Execute asks for
            // default credentials, which Mono does not support. aiosmtpd offers no AUTH, so none is used.
            var activity = new SendEmailActivity
            {
                SMTP = "127.0.0.1", From = "from@example.org", To = "to@example.org", Subject = subject,
                Body = "Hello", SMTPUserName = "user", SMTPPassword = "secret"
            };
            // Port is a string property, like every other setting set here.
            activity.Port = server.Port.ToString();
            new CompositeActivity().Activities.Add(activity);
            return activity;
        }

        private static ActivityExecutionStatus Run(Activity activity)
        {
            new ActivityExecutionContext().ExecuteActivity(activity);
            // ExecuteActivity runs Execute on this thread, so the status read here is final.
            return activity.ExecutionStatus;
        }

        private string Received(string subject)
        {
            // Assert.Single with a predicate fails on zero or on several matches, which is why
            // subjects must differ across tests.
            return Assert.Single(server.Messages(), m => m.Contains("Subject: " + subject));
        }

        [Fact]
        public void SendsSynchronously()
        {
            var attachment = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(attachment, "data");
            // A fixed last-write time lets the test compare the attachment's modification-date
            // parameter exactly.
            File.SetLastWriteTime(attachment, new DateTime(2001, 2, 3, 4, 5, 6));
            var activity = NewActivity("Sync");
            // The list has an empty entry between two semicolons. The expected Cc header lists
            // exactly three addresses, so empty entries must be dropped and the separators become
            // commas.
            activity.CC = "c1@example.org; c2@example.org;;c3@example.org";
            activity.Bcc = "hidden@example.org";
            activity.IsBodyHTML = "True";
            activity.Attachment = attachment;

            Assert.Equal(ActivityExecutionStatus.Closed, Run(activity));

            var message = Received("Sync");
            Assert.Contains("From: from@example.org", message);
            Assert.Contains("To: to@example.org", message);
            // The optional space lets the pattern accept either comma style.
            Assert.Matches("Cc: c1@example.org, ?c2@example.org, ?c3@example.org", message);
            Assert.Contains("text/html", message);
            Assert.Contains("Hello", message);
            Assert.Contains("filename=" + Path.GetFileName(attachment), message);
            Assert.Contains("modification-date=\"Sat, 03 Feb 2001 04:05:06", message);
            // Bcc is only an envelope recipient: the one line naming it is aiosmtpd's X-RcptTo.
            Assert.StartsWith("X-RcptTo:", Assert.Single(message.Split('\n'), l => l.Contains("hidden@example.org")));
        }

        [Fact]
        public void SendsAsynchronouslyAndReportsCompletion()
        {
            var activity = NewActivity("Async");
            activity.UseAsyncSend = "True";
            var completed = new ManualResetEventSlim();
            Exception error = null;
            activity.SendComplete += (s, e) => { error = e.Error; completed.Set(); };

            // The test expects Closed as soon as Execute returns, before the send has completed.
            // Completion is then awaited for up to 30 seconds.
            Assert.Equal(ActivityExecutionStatus.Closed, Run(activity));

            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(error);
            Received("Async");
        }

        [Theory]
        [InlineData("UseSSL", "yes")]
        [InlineData("UseSSL", "True")]
        [InlineData("Port", "twenty-five")]
        public void FailedSendEndsFaulting(string name, string value)
        {
            var activity = NewActivity("Fault " + name + value);
            // The property is set by name through reflection.
            typeof(SendEmailActivity).GetProperty(name).SetValue(activity, value);
            if (name == "UseSSL")
                activity.Port = server.Port.ToString();

            Assert.Equal(ActivityExecutionStatus.Faulting, Run(activity));
            // A faulted send must also leave no message with this subject on the server.
            Assert.DoesNotContain(server.Messages(), m => m.Contains("Subject: Fault " + name + value));
        }
    }
}
