using System;

namespace ZalriLin.Protocol.Contracts
{
    /// <summary>
    /// A `CtosMessage.Response` payload: the ENTIRE prebuilt reply, every byte after the protocol
    /// id.
    /// </summary>
    public readonly struct Response
    {
        public byte[] Bytes { get; }

        /// <summary>
        /// A null array becomes the shared empty array, but default(Response) still has null Bytes.
        /// </summary>
        public Response(byte[] bytes) { Bytes = bytes ?? None; }

        private static readonly byte[] None = Array.Empty<byte>();
    }

    public readonly struct HandResult
    {
        public byte Result { get; }
        public HandResult(byte result) { Result = result; }
    }

    public readonly struct TpResult
    {
        public bool GoFirst { get; }
        public TpResult(bool goFirst) { GoFirst = goFirst; }
    }
}
