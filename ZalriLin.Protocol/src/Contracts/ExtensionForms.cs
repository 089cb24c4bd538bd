/*
 * Immutable value carriers for extension messages: setup tokens, capability flags, appearance and
 * profile data, attack-preview queries and results, and dialogue lines. Constructors normalize
 * their input so readers never see null. Strings become empty, and arrays become empty or are
 * copied into fixed-length buffers sized by the constants declared beside them. Versioned forms
 * take an explicit version or stamp CurrentVersion. Nothing in these types checks a version or
 * applies the Max limits.
 */
using System;

namespace ZalriLin.Protocol.Contracts
{
    /// <summary>A `key=value` setup token; a token without `=` is all key.</summary>
    public readonly struct SetupPair
    {
        public const int MaxPairs = 64;
        public const int MaxTokenBytes = 512;

        public string Key { get; }
        public string Value { get; }

        public SetupPair(string key, string value) { Key = key ?? string.Empty; Value = value ?? string.Empty; }

        /// <summary>
        /// Always emits the separator, so a key-only pair built from "flag" renders as "flag="
        /// rather than the token it came from.
        /// </summary>
        public string Token => Key + "=" + Value;

        /// <summary>
        /// Splits at the first '=' only: "a=b=c" gives key "a" and value "b=c", and "=x" gives an
        /// empty key with value "x".
        /// </summary>
        public static SetupPair FromToken(string token)
        {
            int split = token.IndexOf('=');
            if (split >= 0) return new SetupPair(token.Substring(0, split), token.Substring(split + 1));
            return new SetupPair(token, string.Empty);
        }
    }

    public readonly struct Capability
    {
        public const ushort ProtocolVersion = 9;
        public const int ServerSender = 255;

        public ushort Protocol { get; }
        public uint Flags { get; }

        public Capability(ushort protocol, uint flags) { this.Protocol = protocol; Flags = flags; }

        /// <summary>
        /// True only when every bit of flag is set. With Flags 0b0110, Has(0b0010) is true and
        /// Has(0b0011) is false, and Has(0) is always true.
        /// </summary>
        public bool Has(uint flag) => (Flags & flag) == flag;
    }

    public readonly struct AppearanceState
    {
        public const int ItemCount = 8;
        public const int DeckNameChars = 48;
        public const int CharacterIdChars = 64;
        public const int DeckGroupChars = 48;

        public int[] Items { get; }
        public string DeckName { get; }
        public string CharacterId { get; }
        public string DeckGroup { get; }

        /// <summary>
        /// Items is always a fresh ItemCount-long array, so later edits to the caller's array don't
        /// reach it. Three items leave slots 3 to 7 zero, and ten items drop the last two.
        /// </summary>
        public AppearanceState(int[] items, string deckName, string characterId, string deckGroup)
        {
            int[] fixedItems = new int[ItemCount];
            if (items != null) Array.Copy(items, fixedItems, Math.Min(items.Length, ItemCount));
            Items = fixedItems;
            DeckName = deckName ?? string.Empty;
            CharacterId = characterId ?? string.Empty;
            DeckGroup = deckGroup ?? string.Empty;
        }
    }

    public readonly struct ProfileState
    {
        public const byte CurrentVersion = 1;
        public const int AvatarIdChars = 32;
        public const int FrameIdChars = 16;

        public byte Version { get; }
        public string AvatarId { get; }
        public string FrameId { get; }

        /// <summary>
        /// Stamps CurrentVersion; the three-argument form keeps whatever version it is given.
        /// </summary>
        public ProfileState(string avatarId, string frameId)
            : this(CurrentVersion, avatarId, frameId) {}

        public ProfileState(byte version, string avatarId, string frameId)
        {
            Version = version;
            AvatarId = avatarId ?? string.Empty;
            FrameId = frameId ?? string.Empty;
        }
    }

    public readonly struct AttackPreviewPair
    {
        public const byte DirectTarget = 255;
        public const int Size = 4;

        public byte AttackerLocation { get; }
        public byte AttackerSequence { get; }
        public byte TargetLocation { get; }
        public byte TargetSequence { get; }

        public AttackPreviewPair(byte attackerLocation, byte attackerSequence, byte targetLocation, byte targetSequence)
        {
            AttackerLocation = attackerLocation;
            AttackerSequence = attackerSequence;
            TargetLocation = targetLocation;
            TargetSequence = targetSequence;
        }

        /// <summary>
        /// Marks a direct attack by setting TargetLocation to DirectTarget with target sequence
        /// zero; IsDirect tests only the location.
        /// </summary>
        public static AttackPreviewPair Direct(byte attackerLocation, byte attackerSequence)
            => new AttackPreviewPair(attackerLocation, attackerSequence, DirectTarget, 0);

        public bool IsDirect => TargetLocation == DirectTarget;
    }

    public readonly struct AttackPreviewQuery
    {
        public const byte CurrentVersion = 1;
        public const int MaxPairs = 255;

        public byte Version { get; }
        public AttackPreviewPair[] Pairs { get; }

        public AttackPreviewQuery(AttackPreviewPair[] pairs)
            : this(CurrentVersion, pairs) {}

        /// <summary>
        /// Null pairs become an empty array. A non-null array is kept by reference, not copied, and
        /// its length is not checked against MaxPairs.
        /// </summary>
        public AttackPreviewQuery(byte version, AttackPreviewPair[] pairs)
        {
            Version = version;
            Pairs = pairs ?? Array.Empty<AttackPreviewPair>();
        }
    }

    public readonly struct AttackPreviewEntry
    {
        public const int AnswerBytes = 24;
        /// <summary>
        /// The encoded entry size is the four-byte AttackPreviewPair.Size plus AnswerBytes: 4 + 24
        /// = 28.
        /// </summary>
        public const int Size = 28;

        public AttackPreviewPair Pair { get; }
        public byte[] Answer { get; }

        /// <summary>
        /// Answer is copied into a new AnswerBytes buffer, so a short or null answer is zero-padded
        /// and a longer one is truncated to 24 bytes.
        /// </summary>
        public AttackPreviewEntry(AttackPreviewPair pair, byte[] answer)
        {
            Pair = pair;
            byte[] fixedAnswer = new byte[AnswerBytes];
            if (answer != null) Array.Copy(answer, fixedAnswer, Math.Min(answer.Length, AnswerBytes));
            Answer = fixedAnswer;
        }
    }

    public readonly struct AttackPreviewResult
    {
        public const byte CurrentVersion = 1;

        public byte Version { get; }
        public AttackPreviewEntry[] Entries { get; }

        public AttackPreviewResult(AttackPreviewEntry[] entries)
            : this(CurrentVersion, entries) {}

        /// <summary>
        /// Null entries become an empty array; a non-null array is kept by reference.
        /// </summary>
        public AttackPreviewResult(byte version, AttackPreviewEntry[] entries)
        {
            Version = version;
            Entries = entries ?? Array.Empty<AttackPreviewEntry>();
        }
    }

    public readonly struct DialogueLine
    {
        public const byte CurrentVersion = 1;
        public const int KeyChars = 48;

        public byte Version { get; }
        public bool TargetFaceDown { get; }
        public short Index { get; }
        public uint CardCode { get; }
        public uint TargetCode { get; }
        public string CorpusKey { get; }
        public string EventKey { get; }

        /// <summary>
        /// Only the two keys are normalized. The numeric fields are stored as given, and KeyChars
        /// is not applied here.
        /// </summary>
        public DialogueLine(byte version, bool targetFaceDown, short index, uint cardCode, uint targetCode, string corpusKey, string eventKey)
        {
            Version = version;
            TargetFaceDown = targetFaceDown;
            Index = index;
            CardCode = cardCode;
            TargetCode = targetCode;
            CorpusKey = corpusKey ?? string.Empty;
            EventKey = eventKey ?? string.Empty;
        }
    }
}
