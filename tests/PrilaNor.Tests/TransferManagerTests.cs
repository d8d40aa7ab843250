using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

using jp.torlatix.app.tunnel.data;
using jp.torlatix.app.tunnel.setting;

namespace jp.torlatix.app.tunnel.tests
{
    [Collection("PrilaNor")]
    public class TransferManagerTests
    {
        private readonly SshdFixture Fixture;

        public TransferManagerTests(SshdFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>A manager made as the window makes it, over the settings with this profile added.</summary>
        private static TransferInformation newManager(TransferProfile profile, out TransferManager manager)
        {
            PrilaNorSettingManager.Instance.TransferProfileSetting.TransferProfileList.Add(profile);
            manager = new TransferManager();
            return manager.TransferInformationList.Single(ti => ti.Profile == profile);
        }

        /// <summary>Waits for the worker thread of connect, at most 30 seconds.</summary>
        private static void waitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void connect_forwards_the_local_port_and_disconnect_frees_it()
        {
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            new Thread(() =>
            {
                using (var client = echo.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var buffer = new byte[64];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, read);
                    }
                }
            }) { IsBackground = true }.Start();

            var profile = Fixture.profile("転送", "rsa_3des.sshcom", "test-passphrase");
            profile.LocalPort = SshdFixture.freePort();
            profile.RemoteHost = "127.0.0.1";
            profile.RemotePort = ((IPEndPoint)echo.LocalEndpoint).Port;
            TransferManager manager;
            var ti = newManager(profile, out manager);
            string failure = null;
            manager.ConnectionFailed += (t, message) => failure = message;

            manager.connect(ti);
            Assert.Throws<PrilaNorException>(() => manager.edit(ti));
            waitFor(() => ti.State != State.接続中);
            Assert.Null(failure);
            Assert.Equal(State.接続済み, ti.State);
            Assert.Throws<PrilaNorException>(() => manager.connect(ti));

            using (var client = new TcpClient("127.0.0.1", profile.LocalPort))
            {
                var stream = client.GetStream();
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                var back = new byte[3];
                Assert.Equal(3, stream.Read(back, 0, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }, back);
            }

            manager.disconnectAll();
            Assert.Equal(State.未接続, ti.State);
            Assert.Throws<PrilaNorException>(() => manager.disconnect(ti));
            var again = new TcpListener(IPAddress.Loopback, profile.LocalPort);
            again.Start();
            again.Stop();
        }

        [Fact]
        public void connect_to_a_closed_port_fails()
        {
            var profile = Fixture.profile("閉じたポート", "rsa_3des.sshcom", "test-passphrase");
            profile.TunnelPort = SshdFixture.freePort();
            TransferManager manager;
            var ti = newManager(profile, out manager);
            string failure = null;
            manager.ConnectionFailed += (t, message) => failure = message;

            manager.connect(ti);
            waitFor(() => failure != null);

            Assert.Equal(State.接続失敗, ti.State);
            Assert.NotNull(failure);
        }

        [Fact]
        public void connect_without_an_answered_prompt_stops_instead_of_failing()
        {
            var profile = Fixture.profile("認証なし", "rsa_3des.sshcom", null);
            profile.isPublicKeyAuthType = false;
            TransferManager manager;
            var ti = newManager(profile, out manager);
            string failure = null, stopped = null;
            manager.ConnectionFailed += (t, message) => failure = message;
            manager.OperationStopped += (t, message) => stopped = message;

            manager.connect(ti);
            waitFor(() => stopped != null || failure != null);

            Assert.Equal(State.未接続, ti.State);
            Assert.NotNull(stopped);
            Assert.Null(failure);
        }

        [Fact]
        public void removed_profile_is_left_out_of_the_saved_file()
        {
            TransferManager manager;
            var ti = newManager(Fixture.profile("削除する", "rsa_3des.sshcom", null), out manager);

            manager.remove(ti);
            manager.save();

            Assert.DoesNotContain(ti, manager.TransferInformationList);
            var file = PrilaNorSettingManager.Instance.SettingFileDirectory + "TransferProfileSetting.xml";
            Assert.DoesNotContain("削除する", File.ReadAllText(file));
        }
    }
}
