using System;
using System.IO;
using System.Linq;
using System.Text;
using Tamir.SharpSsh.jsch;
using Xunit;

using jp.torlatix.app.tunnel.ssh;

namespace jp.torlatix.app.tunnel.tests
{
    [Collection("PrilaNor")]
    public class SshTests
    {
        private readonly SshdFixture Fixture;

        public SshTests(SshdFixture fixture)
        {
            Fixture = fixture;
        }

        [Theory]
        [InlineData("rsa_3des.sshcom", "test-passphrase", "ssh-rsa")]
        [InlineData("dsa_none.sshcom", null, "ssh-dss")]
        public void secsh_key_logs_in(string keyFile, string passphrase, string algorithm)
        {
            var profile = Fixture.profile("鍵", keyFile, passphrase);
            var identity = new SECSHIdentityFile(profile.TunnelPrivateKeyFile, passphrase);
            Assert.Equal(algorithm, identity.getAlgName());
            var jsch = new JSch();
            jsch.addIdentity(identity);
            var session = jsch.getSession(profile.TunnelUser, profile.TunnelHost, profile.TunnelPort);
            session.setUserInfo(new TorlatixUserInfo(profile));
            session.connect();
            Assert.True(session.isConnected());
            session.disconnect();
            Assert.False(session.isConnected());
        }

        [Fact]
        public void secsh_file_errors()
        {
            var original = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dsa_none.sshcom"));
            var path = Path.Combine(Fixture.Directory, "broken.sshcom");

            var wrongFirstLine = (string[])original.Clone();
            wrongFirstLine[0] = "-----BEGIN RSA PRIVATE KEY-----";
            File.WriteAllLines(path, wrongFirstLine);
            Assert.Contains("SECSH", Assert.Throws<PrilaNorException>(() => new SECSHIdentityFile(path, null)).Message);

            File.WriteAllLines(path, original.Take(original.Length - 1));
            Assert.Contains("終了ポイント", Assert.Throws<PrilaNorException>(() => new SECSHIdentityFile(path, null)).Message);

            // The cipher name "none" becomes "aes1", of the same length, so only the cipher check fails.
            var binary = Convert.FromBase64String(string.Join("", original, 2, original.Length - 3));
            var text = Encoding.ASCII.GetString(binary);
            var at = text.IndexOf("\0\0\0\u0004none", StringComparison.Ordinal) + 4;
            Encoding.ASCII.GetBytes("aes1").CopyTo(binary, at);
            File.WriteAllLines(path, new[] { original[0], original[1], Convert.ToBase64String(binary), original[original.Length - 1] });
            Assert.Contains("[aes1]", Assert.Throws<PrilaNorException>(() => new SECSHIdentityFile(path, null)).Message);
        }
    }
}
