// Replacement for SharpSSH (Tamir.SharpSsh.jsch), which can't be had; the connection is handed on to SSH.NET.
using System;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// A private key that signs for public-key authentication.
    /// </summary>
    public interface Identity
    {
        Boolean decrypt();
        String getAlgName();
        String getName();
        /// <summary>The public key blob (type, then the key's parameters).</summary>
        byte[] getPublicKeyBlob();
        /// <summary>The signature blob (type, then the signature) over data.</summary>
        byte[] getSignature(Session session, byte[] data);
        Boolean isEncrypted();
        Boolean setPassphrase(String passphrase);
    }
}
