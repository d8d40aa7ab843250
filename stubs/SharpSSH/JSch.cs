// Replacement for SharpSSH (Tamir.SharpSsh.jsch), which can't be had: the members PrilaNor calls,
// handed on to SSH.NET.
using System;
using System.Collections.Generic;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// Holds the identities and opens sessions with them.
    /// </summary>
    public class JSch
    {
        private readonly List<Identity> Identities = new List<Identity>();

        public void addIdentity(Identity identity)
        {
            Identities.Add(identity);
        }

        public Session getSession(string user, string host, int port)
        {
            return new Session(user, host, port, Identities.ToArray());
        }
    }

    /// <summary>
    /// A connect or forward that failed.
    /// </summary>
    public class JSchException : Exception
    {
        public JSchException(string message)
            : base(message)
        {
        }
        public JSchException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }

    /// <summary>
    /// A connect that ended because a prompt was answered with cancel or no.
    /// </summary>
    public class JSchAuthCancelException : JSchException
    {
        public JSchAuthCancelException(string message)
            : base(message)
        {
        }
    }
}
