/*
 * Checks that steps reject bad input with the expected CRM error code, and that a failed session
 * start stores nothing. Each test goes through the shared Run and Fails helpers, and none opens a
 * session first.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Activities.DynamicsCrm;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class CheckTests : CrmTests
    {
        [Fact]
        public void BlankSessionNameIsMissingSession()
        {
            // A name of only a space counts as missing for both the start step and the end step.
            Fails(CrmErrors.MissingSession, () => Run<CreateSessionActivity>(new CreateSessionBinder { SessionName = " " }));
            Fails(CrmErrors.MissingSession, () => Run<EndSessionActivity>(null, " "));
        }

        [Fact]
        public void LocalFilesAreCheckedBeforeConnecting()
        {
            var path = Path.GetTempFileName();
            // The temp file already exists and no overwrite flag is set, so the step fails on the
            // destination even though the binder has no server details.
            Fails(CrmErrors.LocalFileExistError, () => Run<DownloadAttachmentActivity>(new DownloadAttachmentBinder { REntityId = "1", RDestination = path }));
            File.Delete(path);
            Fails(CrmErrors.AttachmentNotExist, () => Run<UploadAttachmentActivity>(new UploadAttachmentBinder { RSource = path }));
        }

        [Theory]
        [InlineData(true, "secret", "connection refused")]
        [InlineData(false, "wrong", "the user is not signed in")]
        public void FailedCreateSessionLeavesNoSession(bool closedPort, string password, string message)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the system pick a free port, and stopping the listener leaves
            // that port closed, so connecting to it is refused.
            var free = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var binder = At(new CreateSessionBinder(), closedPort ? free : null);
            binder.Password = password;
            var e = Fails(CrmErrors.CrmFailed, () => Run<CreateSessionActivity>(binder));
            Assert.Equal("CRM failed: " + message, e.Message);
            Assert.Empty(Runtime.Sessions);
        }
    }
}
