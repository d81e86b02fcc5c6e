/*
 * Declares the MessagePack payloads for the auth and login messages, and Login nests the layout of
 * its reply. Fields are written by integer key, not by name.
 */
using MessagePack;

namespace Bloom.QuavoTra.Gameplay
{
    /// <summary>
    /// Asks for a login token; the reply is the token string.
    /// </summary>
    [MessageName("auth"), MessagePackObject(false)]
    public struct Auth
    {
        /// <summary>
        /// Each key fixes a field's place on the wire, so renumbering or reusing a key breaks
        /// exchange with peers that use the old layout.
        /// </summary>
        [Key(0)]
        public string Account;
        [Key(1)]
        public string PasswordMD5;
    }

    [MessageName("login"), MessagePackObject(false)]
    public struct Login
    {
        [Key(0)]
        public string Account;
        [Key(1)]
        public string AccountId;
        [Key(2)]
        public string Version;
        [Key(3)]
        public string DeviceUid;
        [Key(4)]
        public string Token;

        [MessagePackObject(false)]
        public struct Reply
        {
            [Key(0)]
            public bool Result;
            [Key(1)]
            public string Reason;
            [Key(2)]
            public string Data;
        }
    }
}
