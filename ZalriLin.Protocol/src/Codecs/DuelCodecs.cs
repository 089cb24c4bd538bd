using System.IO;
using ZalriLin.Protocol.Contracts;

namespace ZalriLin.Protocol.Codecs
{
    /// <summary>
    /// Codecs for the payload-only duel messages.
    /// </summary>
    public static class DuelCodecs
    {
        public static readonly ResponseCodec Response = new ResponseCodec();
        public static readonly HandResultCodec HandResult = new HandResultCodec();
        public static readonly TpResultCodec TpResult = new TpResultCodec();
        public static readonly EmptyPayloadCodec Surrender = new EmptyPayloadCodec(CtosMessage.Surrender);
        public static readonly EmptyPayloadCodec TimeConfirm = new EmptyPayloadCodec(CtosMessage.TimeConfirm);
    }

    public sealed class ResponseCodec : ICtosCodec<Response>
    {
        public CtosMessage Id => CtosMessage.Response;

        /// <summary>Appends the prebuilt selection bytes verbatim — nothing is computed, filled, or appended.</summary>
        public void Write(BinaryWriter writer, Response payload)
        {
            byte[] bytes = payload.Bytes;
            // A default(Response) skips the constructor and carries null Bytes, so null is checked
            // here. An empty selection writes nothing, leaving a frame that holds only the id.
            if (bytes != null && bytes.Length > 0)
                writer.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A bare `int` answer, written as four bytes.</summary>
        public void Write(BinaryWriter writer, int value) => writer.Write(value);

        /// <summary>Every byte that remains after the id is the selection, verbatim.</summary>
        public Response Read(BinaryReader reader)
        {
            // The selection is every byte left in the stream, so the reader must span exactly one
            // frame. Otherwise the bytes of the next message would be read as part of this reply.
            int count = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
            return new Response(reader.ReadBytes(count));
        }
    }
}
