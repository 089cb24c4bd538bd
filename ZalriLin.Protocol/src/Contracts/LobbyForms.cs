/*
 * Seat and restart handshake forms for the lobby, plus SeatIds, the helper that normalizes every
 * restart id and seat token. Each form passes its ids and tokens through SeatIds.Fixed, so each
 * stored identity is its own IdBytes-long copy, zero-padded or truncated. This lets SeatIds.Same
 * compare any two of them without length checks. SeatPlan and RestartPrepare hold MaxSeats token
 * slots no matter how many were supplied. SeatPlan.Kind and MatchOver.Occupied return a default
 * for out-of-range seats instead of indexing. SeatIds also creates random tokens and converts
 * identities to and from 32-character hex.
 */
using System;
using System.Security.Cryptography;

namespace ZalriLin.Protocol.Contracts
{
    public readonly struct SeatState
    {
        public const byte CurrentVersion = 1;

        public byte Version { get; }
        public SeatStateKind Kind { get; }
        public ushort Value { get; }

        /// <summary>
        /// Defaults Value to zero and stamps CurrentVersion.
        /// </summary>
        public SeatState(SeatStateKind kind, ushort value = 0)
            : this(CurrentVersion, kind, value) {}

        public SeatState(byte version, SeatStateKind kind, ushort value)
        {
            Version = version;
            Kind = kind;
            Value = value;
        }
    }

    /// <summary>
    /// The seat→kind vector, with the restart id, deadline, revision and one token per seat.
    /// A seat outside the seat count reads as open.
    /// </summary>
    public readonly struct SeatPlan
    {
        public const int MaxSeats = 4;
        public const int IdBytes = 16;

        public byte[] RestartId { get; }
        public uint DeadlineMs { get; }
        public ushort Revision { get; }
        public byte SeatCount { get; }
        public SeatPlanKind[] Kinds { get; }
        public byte[][] Tokens { get; }

        /// <summary>
        /// Kinds and Tokens always have MaxSeats entries regardless of seatCount. Surplus kinds are
        /// dropped, missing kinds default to the enum's zero value, and each missing or null token
        /// becomes a zeroed IdBytes array. SeatCount is stored as given, even above MaxSeats.
        /// </summary>
        public SeatPlan(byte[] restartId, uint deadlineMs, ushort revision, byte seatCount, SeatPlanKind[] kinds, byte[][] tokens)
        {
            RestartId = SeatIds.Fixed(restartId);
            DeadlineMs = deadlineMs;
            Revision = revision;
            SeatCount = seatCount;
            Kinds = new SeatPlanKind[MaxSeats];
            if (kinds != null) Array.Copy(kinds, Kinds, Math.Min(kinds.Length, MaxSeats));
            Tokens = new byte[MaxSeats][];
            for (int seat = 0; seat < MaxSeats; seat++) Tokens[seat] = SeatIds.Fixed(tokens != null && seat < tokens.Length ? tokens[seat] : null);
        }

        public SeatPlanKind Kind(int seat)
        {
            // The null test covers a default SeatPlan, whose arrays are unset. A seat below zero,
            // at or beyond MaxSeats, or at or beyond SeatCount reads as Open. For example, with
            // SeatCount 2, Kind(3) is Open whatever Kinds[3] holds.
            return Kinds == null || seat < 0 || seat >= MaxSeats || seat >= SeatCount ? SeatPlanKind.Open : Kinds[seat];
        }
    }

    public readonly struct SeatRequest
    {
        public const byte Observer = 255;

        public ushort Protocol { get; }
        public byte[] RestartId { get; }
        public byte Seat { get; }
        public byte[] Token { get; }

        /// <summary>
        /// Both identities are normalized, so a request can be compared against a plan with
        /// SeatIds.Same without any length handling. Protocol and Seat are stored as given.
        /// </summary>
        public SeatRequest(ushort protocol, byte[] restartId, byte seat, byte[] token)
        {
            Protocol = protocol;
            RestartId = SeatIds.Fixed(restartId);
            Seat = seat;
            Token = SeatIds.Fixed(token);
        }
    }

    public readonly struct SeatSwap
    {
        public byte First { get; }
        public byte Second { get; }
        public SeatSwap(byte first, byte second) { First = first; Second = second; }
    }

    public readonly struct SeatMove
    {
        public const byte Watchers = 255;

        public byte From { get; }
        public byte To { get; }
        public SeatMove(byte from, byte to) { From = from; To = to; }
    }

    public readonly struct RestartPrepare
    {
        public byte[] RestartId { get; }
        public uint TimeoutMs { get; }
        public byte SeatCount { get; }
        public byte[][] SeatTokens { get; }
        public byte[] ObserverToken { get; }
        /// <summary>
        /// Uses the same normalization as SeatPlan: exactly MaxSeats seat tokens, each IdBytes
        /// long, plus a normalized observer token. SeatCount is not checked against the token
        /// slots.
        /// </summary>
        public RestartPrepare(byte[] restartId, uint timeoutMs, byte seatCount, byte[][] seatTokens, byte[] observerToken)
        {
            RestartId = SeatIds.Fixed(restartId);
            TimeoutMs = timeoutMs;
            SeatCount = seatCount;
            SeatTokens = new byte[SeatPlan.MaxSeats][];
            for (int i = 0; i < SeatPlan.MaxSeats; i++) SeatTokens[i] = SeatIds.Fixed(seatTokens != null && i < seatTokens.Length ? seatTokens[i] : null);
            ObserverToken = SeatIds.Fixed(observerToken);
        }
    }

    public readonly struct RoomRestarting
    {
        public RestartPhase Phase { get; }
        public byte[] RestartId { get; }
        public byte Seat { get; }
        public byte[] Token { get; }
        public uint TimeoutMs { get; }
        public RoomRestarting(RestartPhase phase, byte[] restartId, byte seat, byte[] token, uint timeoutMs)
        {
            Phase = phase;
            RestartId = SeatIds.Fixed(restartId);
            Seat = seat;
            Token = SeatIds.Fixed(token);
            TimeoutMs = timeoutMs;
        }
    }

    public readonly struct RestartAck
    {
        public byte[] RestartId { get; }
        public RestartPhase Phase { get; }
        public RestartAck(byte[] restartId, RestartPhase phase) { RestartId = SeatIds.Fixed(restartId); Phase = phase; }
    }

    public readonly struct RestartControl
    {
        public byte[] RestartId { get; }
        public RestartPhase Action { get; }
        public RestartControl(byte[] restartId, RestartPhase action) { RestartId = SeatIds.Fixed(restartId); Action = action; }
    }

    public readonly struct RestartStatus
    {
        public RestartPhase Phase { get; }
        public byte[] RestartId { get; }
        public byte Acked { get; }
        public byte Expected { get; }
        public bool Complete { get; }
        public RestartReason Reason { get; }
        /// <summary>
        /// Acked, Expected and Complete are stored independently; nothing here derives Complete
        /// from the two counts.
        /// </summary>
        public RestartStatus(RestartPhase phase, byte[] restartId, byte acked, byte expected, bool complete, RestartReason reason)
        {
            Phase = phase;
            RestartId = SeatIds.Fixed(restartId);
            Acked = acked;
            Expected = expected;
            Complete = complete;
            Reason = reason;
        }
    }

    public readonly struct SeatResume
    {
        public byte[] RestartId { get; }
        public SeatResumeAction Action { get; }
        public byte Reason { get; }
        public SeatResume(byte[] restartId, SeatResumeAction action, byte reason)
        {
            RestartId = SeatIds.Fixed(restartId);
            Action = action;
            Reason = reason;
        }
    }

    public readonly struct SeatResumeResult
    {
        public byte[] RestartId { get; }
        public bool Accepted { get; }
        public byte Seat { get; }
        public byte Reason { get; }
        public SeatResumeResult(byte[] restartId, bool accepted, byte seat, byte reason) { RestartId = SeatIds.Fixed(restartId); Accepted = accepted; Seat = seat; Reason = reason; }
    }

    public readonly struct RestartOpen
    {
        public byte[] RestartId { get; }
        public byte[] ObserverToken { get; }
        public RestartOpen(byte[] restartId, byte[] observerToken) { RestartId = SeatIds.Fixed(restartId); ObserverToken = SeatIds.Fixed(observerToken); }
    }

    public readonly struct RestartOpened
    {
        public byte[] RestartId { get; }
        public bool Opened { get; }
        public RestartOpened(byte[] restartId, bool opened) { RestartId = SeatIds.Fixed(restartId); Opened = opened; }
    }

    /// <summary>
    /// A match is over: the seat count and which of the four seats were occupied.
    /// </summary>
    public readonly struct MatchOver
    {
        public const byte CurrentVersion = 1;
        public const int MaxSeats = 4;

        private readonly byte occupied0;
        private readonly byte occupied1;
        private readonly byte occupied2;
        private readonly byte occupied3;

        public byte Version { get; }
        public byte SeatCount { get; }

        public MatchOver(byte seatCount, bool[] occupied)
            : this(CurrentVersion, seatCount, occupied) {}

        /// <summary>
        /// Copies occupancy into four byte fields so the struct holds no array reference. A null or
        /// short array leaves the missing seats unoccupied, and entries past the fourth are
        /// ignored.
        /// </summary>
        public MatchOver(byte version, byte seatCount, bool[] occupied)
        {
            Version = version;
            SeatCount = seatCount;
            occupied0 = (byte)(occupied != null && occupied.Length >= 1 && occupied[0] ? 1 : 0);
            occupied1 = (byte)(occupied != null && occupied.Length >= 2 && occupied[1] ? 1 : 0);
            occupied2 = (byte)(occupied != null && occupied.Length >= 3 && occupied[2] ? 1 : 0);
            occupied3 = (byte)(occupied != null && occupied.Length >= 4 && occupied[3] ? 1 : 0);
        }

        /// <summary>
        /// Any seat outside 0 to 3 returns false. SeatCount is not consulted, so a seat beyond it
        /// still reports what was stored.
        /// </summary>
        public bool Occupied(int seat)
        {
            switch (seat)
            {
                case 0: return occupied0 != 0;
                case 1: return occupied1 != 0;
                case 2: return occupied2 != 0;
                case 3: return occupied3 != 0;
                default: return false;
            }
        }
    }

    /// <summary>Fixed-size seat and restart identities.</summary>
    public static class SeatIds
    {
        /// <summary>
        /// Null and an empty array both count as zero, and the whole array is scanned at any
        /// length, not just IdBytes.
        /// </summary>
        public static bool IsZero(byte[] value)
        {
            if (value == null) return true;
            foreach (byte b in value) if (b != 0) return false;
            return true;
        }

        /// <summary>
        /// Both sides are normalized first, so a short array matches its zero-padded form and bytes
        /// beyond IdBytes are ignored. The loop always runs IdBytes times.
        /// </summary>
        public static bool Same(byte[] a, byte[] b)
        {
            byte[] left = Fixed(a), right = Fixed(b);
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>Exactly IdBytes long: a short or missing value is zero-padded, a long one truncated.</summary>
        public static byte[] Fixed(byte[] value)
        {
            byte[] fixedBytes = new byte[SeatPlan.IdBytes];
            if (value != null) Array.Copy(value, fixedBytes, Math.Min(value.Length, SeatPlan.IdBytes));
            return fixedBytes;
        }

        /// <summary>
        /// Fills IdBytes bytes from the platform's cryptographic random number generator.
        /// </summary>
        public static byte[] NewToken()
        {
            byte[] token = new byte[SeatPlan.IdBytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(token);
            return token;
        }

        public static string ToHex(byte[] value)
        {
            // BitConverter yields dash-separated uppercase pairs such as "0A-FF-…". Removing the
            // dashes leaves 32 characters for the normalized 16-byte value.
            return BitConverter.ToString(Fixed(value)).Replace("-", string.Empty);
        }

        public static byte[] FromHex(string hex)
        {
            // Accepts only exactly 32 characters and returns null on any other length or on a pair
            // that fails to parse as hex. Unlike Fixed, it never pads or truncates.
            if (string.IsNullOrEmpty(hex) || hex.Length != SeatPlan.IdBytes * 2) return null;
            byte[] bytes = new byte[SeatPlan.IdBytes];
            for (int i = 0; i < bytes.Length; i++) if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i])) return null;
            return bytes;
        }
    }
}
