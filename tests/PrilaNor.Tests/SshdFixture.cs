using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

using jp.torlatix.app.tunnel.data;

namespace jp.torlatix.app.tunnel.tests
{
    /// <summary>
    /// One settings folder of the tests' own and a real sshd on 127.0.0.1, shared by every test.
    /// The settings folder is set here, before PrilaNorSettingManager is first touched.
    /// </summary>
    public class SshdFixture : IDisposable
    {
        public string Directory { get; private set; }
        public int Port { get; private set; }
        public string HostKeyType { get; private set; }
        public string HostKeyFingerPrint { get; private set; }
        private Process Sshd;

        public SshdFixture()
        {
            Directory = Path.Combine(Path.GetTempPath(), "prilanor-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Directory, "data"));

            var hostKey = Path.Combine(Directory, "host_key");
            run("ssh-keygen", string.Format("-q -t ed25519 -N \"\" -f \"{0}\"", hostKey));
            var publicKey = File.ReadAllText(hostKey + ".pub").Split(' ');
            HostKeyType = publicKey[0];
            HostKeyFingerPrint = string.Join(":", MD5.Create().ComputeHash(Convert.FromBase64String(publicKey[1])).Select(b => b.ToString("x2")));

            Port = freePort();
            var config = Path.Combine(Directory, "sshd_config");
            File.WriteAllText(config, string.Join("\n",
                "ListenAddress 127.0.0.1:" + Port,
                "HostKey " + hostKey,
                "PidFile " + Path.Combine(Directory, "sshd.pid"),
                "AuthorizedKeysFile " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "authorized_keys"),
                "StrictModes no",
                "PermitRootLogin yes",
                "UsePAM no",
                "PasswordAuthentication no",
                "KbdInteractiveAuthentication no",
                "PubkeyAcceptedAlgorithms +ssh-rsa,ssh-dss",
                "AllowTcpForwarding yes", ""));
            System.IO.Directory.CreateDirectory("/run/sshd");
            Sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", string.Format("-D -f \"{0}\" -E \"{1}\"", config, Path.Combine(Directory, "sshd.log"))) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("sshd did not start: " + File.ReadAllText(Path.Combine(Directory, "sshd.log")));
        }

        /// <summary>
        /// A profile for this sshd whose passphrase and host key are saved, so no dialog opens.
        /// </summary>
        public TransferProfile profile(string name, string keyFile, string passphrase)
        {
            return new TransferProfile
            {
                Name = name,
                TunnelHost = "127.0.0.1",
                TunnelPort = Port,
                TunnelUser = Environment.UserName,
                isPublicKeyAuthType = true,
                TunnelPrivateKeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", keyFile),
                TunnelPassphrase = passphrase,
                JSchHostKeyType = HostKeyType,
                JSchHostKeyFingerPrint = HostKeyFingerPrint,
            };
        }

        public static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            if (Sshd != null && !Sshd.HasExited)
            {
                Sshd.Kill();
                Sshd.WaitForExit();
            }
            System.IO.Directory.Delete(Directory, true);
        }
    }

    [CollectionDefinition("PrilaNor")]
    public class PrilaNorCollection : ICollectionFixture<SshdFixture>
    {
    }
}
