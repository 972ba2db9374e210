/*
 * Serves the update-server folder next to the test binaries through HttpListener on a free
 * loopback port, and calls UpdateService against it. A background loop answers each request with
 * the file at the request path, or with 404 if there is none, until Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using KorektorKsef4Ins.Services;
using Xunit;

namespace KorektorKsef4Ins.Tests
{
    /// <summary>UpdateService as Form1 calls it, against the files of stubs/update-server served here.</summary>
    public class UpdateServiceTests : IDisposable
    {
        private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-server");
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _address;

        public UpdateServiceTests()
        {
            // HttpListener needs a concrete port, so a TcpListener on port 0 takes a free one and
            // releases it before the prefix is registered.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_address);
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var file = Path.Combine(Root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        [Fact]
        public async Task UpdateInfoGivesTheServersVersionAndInstallerAddress()
        {
            var info = await new UpdateService().FetchUpdateInfoAsync(_address + "PosNgPortalApi/api/system/update-info");

            Assert.Equal(7, info.ServerVersion);
            Assert.Equal("http://updates.example:66/PosNgPortalApi/GtKsefFiles/setup_korektor-ksef.exe", info.DownloadUrl);
            // The installed version is below the server's 7, and an equal version does not count
            // as newer.
            Assert.True(info.IsNewerThan(UpdateService.InstalledVersion));
            Assert.False(info.IsNewerThan(7));
        }

        [Fact]
        public async Task ErrorStatusFailsTheUpdateCheck()
        {
            // The missing file gets a 404, and the check must turn that status into an exception.
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                new UpdateService().FetchUpdateInfoAsync(_address + "PosNgPortalApi/api/system/brak"));
        }

        [Fact]
        public async Task InstallerIsDownloadedUnderItsOwnNameAndNotLaunchedWithoutAValidSignature()
        {
            await Assert.ThrowsAsync<Exception>(() => new UpdateService().DownloadAndRunInstallerAsync(" "));

            var dest = Path.Combine(Path.GetTempPath(), "KorektorKsef-Update", "setup_korektor-ksef.exe");
            // Deleting any earlier copy first means the comparison below proves this call wrote
            // the file.
            File.Delete(dest);
            var refused = await Assert.ThrowsAsync<Exception>(() => new UpdateService().DownloadAndRunInstallerAsync(
                _address + "PosNgPortalApi/GtKsefFiles/setup_korektor-ksef.exe"));
            // The file is saved under the name taken from the URL, even though running it is
            // refused for lack of a valid signature.
            Assert.Contains("podpisu cyfrowego", refused.Message);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "PosNgPortalApi", "GtKsefFiles", "setup_korektor-ksef.exe")),
                File.ReadAllBytes(dest));
        }
    }
}
