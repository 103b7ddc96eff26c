namespace VelleNix.Core
{
    /// <summary>
    /// Defines the encryption behavior for MonoTorrent peer connections.
    /// </summary>
    public enum EncryptionMode
    {
        /// <summary>MSE/PE is disabled. Only plaintext (BEP 3) is used.</summary>
        Disabled = 0,
        /// <summary>Outgoing connections attempt RC4 handshake (preferred).</summary>
        Enabled = 1,
        /// <summary>
        /// Outgoing connections require RC4 handshake.
        /// </summary>
        Forced = 2
    }
}
