// Replacement for SharpSSH (Tamir.SharpSsh.jsch), which can't be had: the members PrilaNor calls,
// handed on to SSH.NET.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// One SSH connection with its local port forwards.
    /// </summary>
    public class Session
    {
        private readonly string User;
        private readonly string Host;
        private readonly int Port;
        private readonly Identity[] Identities;
        private UserInfo UserInfo;
        private SshClient Client;

        internal Session(string user, string host, int port, Identity[] identities)
        {
            User = user;
            Host = host;
            Port = port;
            Identities = identities;
        }

        public void setUserInfo(UserInfo userInfo)
        {
            UserInfo = userInfo;
        }

        /// <summary>
        /// Connects and authenticates: the identities first, then the password when promptPassword
        /// gives one. The server's host key is accepted only when promptYesNo says so.
        /// </summary>
        public void connect()
        {
            var methods = new List<AuthenticationMethod>();
            if (Identities.Length > 0)
            {
                methods.Add(new PrivateKeyAuthenticationMethod(User, Identities.Select(identity => (IPrivateKeySource)new IdentityKeySource(identity, this)).ToArray()));
            }
            if (UserInfo.promptPassword(string.Format("Password for {0}@{1}", User, Host)))
            {
                methods.Add(new PasswordAuthenticationMethod(User, UserInfo.getPassword()));
            }
            if (methods.Count == 0)
            {
                throw new JSchAuthCancelException("Auth cancel: 認証がキャンセルされました。");
            }

            bool hostKeyRejected = false;
            var client = new SshClient(new ConnectionInfo(Host, Port, User, methods.ToArray()));
            client.HostKeyReceived += (sender, e) =>
            {
                e.CanTrust = UserInfo.promptYesNo(string.Format("The authenticity of host '{0}' can't be established.\n{1} key fingerprint is {2}.\nAre you sure you want to continue connecting?",
                    Host, readKeyType(e.HostKey), string.Join(":", MD5.Create().ComputeHash(e.HostKey).Select(b => b.ToString("x2")))));
                hostKeyRejected = !e.CanTrust;
            };
            try
            {
                client.Connect();
            }
            catch (Exception ex)
            {
                client.Dispose();
                if (hostKeyRejected)
                {
                    throw new JSchAuthCancelException(string.Format("reject HostKey: {0} ホストの証明書の確認がキャンセルされました。", Host));
                }
                throw new JSchException(ex.Message, ex);
            }
            Client = client;
        }

        /// <summary>
        /// Forwards 127.0.0.1:localPort to host:remotePort through the connection.
        /// </summary>
        public void setPortForwardingL(int localPort, string host, int remotePort)
        {
            var forward = new ForwardedPortLocal("127.0.0.1", (uint)localPort, host, (uint)remotePort);
            Client.AddForwardedPort(forward);
            try
            {
                forward.Start();
            }
            catch (Exception ex)
            {
                Client.RemoveForwardedPort(forward);
                throw new JSchException(ex.Message, ex);
            }
        }

        public bool isConnected()
        {
            return Client != null && Client.IsConnected;
        }

        /// <summary>
        /// Stops the forwards and closes the connection.
        /// </summary>
        public void disconnect()
        {
            if (Client == null)
            {
                return;
            }
            foreach (var forward in Client.ForwardedPorts.ToList())
            {
                forward.Stop();
                Client.RemoveForwardedPort(forward);
            }
            Client.Disconnect();
            Client.Dispose();
            Client = null;
        }

        /// <summary>
        /// The key type: the first string of the host key blob.
        /// </summary>
        private static string readKeyType(byte[] blob)
        {
            int length = (blob[0] << 24) | (blob[1] << 16) | (blob[2] << 8) | blob[3];
            return Encoding.ASCII.GetString(blob, 4, length);
        }

        /// <summary>
        /// Lets SSH.NET sign through an Identity.
        /// </summary>
        private class IdentityKeySource : HostAlgorithm, IPrivateKeySource
        {
            private readonly Identity Identity;
            private readonly Session Session;

            public IdentityKeySource(Identity identity, Session session)
                : base(identity.getAlgName())
            {
                Identity = identity;
                Session = session;
            }

            public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms
            {
                get { return new HostAlgorithm[] { this }; }
            }

            public override byte[] Data
            {
                get { return Identity.getPublicKeyBlob(); }
            }

            public override byte[] Sign(byte[] data)
            {
                return Identity.getSignature(Session, data);
            }

            public override bool VerifySignature(byte[] data, byte[] signature)
            {
                throw new NotSupportedException();
            }
        }
    }
}
