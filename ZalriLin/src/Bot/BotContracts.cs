using System;
using System.Runtime.InteropServices;

namespace ZalriLin.Bot
{
    /// <summary>How much of the opponent's hidden state a seat may read; ordered, None lowest.</summary>
    public enum InsightLevel
    {
        None = 0,
        Hand = 1,
        Full = 2,
    }

    /// <summary>What one packet stream of the state bus belongs to.</summary>
    public enum SeatRole
    {
        Player,
        Spectator,
    }

    /// <summary>When a brain's chain rule lets a card respond.</summary>
    public enum ChainPolicy
    {
        Default,
        Always,
        Never,
        Problematic,
        EnemyTurn,
    }

    /// <summary>What one combo step does with its card. Unknown actions read as Activate.</summary>
    public enum RuleAction
    {
        Activate,
        Summon,
        SpSummon,
        Set,
        Repos,
    }

    /// <summary>What a modelled effect does.</summary>
    public enum EffectKind
    {
        Unknown,
        Other,
        Destroy,
        Bounce,
        Banish,
        Negate,
        Draw,
        Search,
        Burn,
        Gain,
        Boost,
        Protect,
        Summon,
        Fusion,
        Position,
        LevelChange,
    }

    /// <summary>Whose cards a modelled effect reaches. Opponent is another name for Enemy.</summary>
    public enum EffectScope
    {
        Self,
        Enemy,
        Opponent = Enemy,
        Any,
        Both,
    }

    /// <summary>Which cards a modelled effect reaches. Monster is another name for Monsters.</summary>
    public enum EffectWhat
    {
        Monsters,
        Monster = Monsters,
        Backrow,
        Any,
        Hand,
        Deck,
    }

    /// <summary>When a modelled effect is due. Own, the bot's own timing, is no particular trigger.</summary>
    public enum EffectTrigger
    {
        None,
        Own = None,
        EnemySummon,
        EnemyAttack,
        EnemyActivate,
        Standby,
        End,
        Any,
    }

    /// <summary>Where a modelled effect is used from.</summary>
    public enum EffectFrom
    {
        Any,
        Hand,
        Field,
        Grave,
    }

    /// <summary>One seat of an in-process duel, as LocalDuelHost drives it.</summary>
    public interface ILoopbackSeat
    {
        /// <summary>The name sent to the other seat when the seats enter.</summary>
        string SeatName { get; }

        /// <summary>Null, or "Type: message" once the seat has thrown.</summary>
        string Failed { get; }

        /// <summary>Hands the seat one STOC packet, [id][payload].</summary>
        void Deliver(byte[] packet);

        /// <summary>Lets the seat process everything delivered so far.</summary>
        void Pump();

        /// <summary>The next CTOS packet the seat produced, in order.</summary>
        bool TryTakeCtos(out byte[] packet);
    }

    /// <summary>Scores a candidate idle answer by playing the duel out.</summary>
    public interface ILookaheadOracle
    {
        bool Available { get; }

        string LastNote { get; }

        /// <summary>A 0..1 value of the answer for the seat, or NaN when no rollout finished.</summary>
        float Evaluate(int idleResponse, int rollouts, int horizonTurns, int msBudget);
    }

    /// <summary>
    /// The card record the engine's card reader fills, in the engine's layout (all little endian,
    /// 76 bytes): int32 code, int32 alias, uint16 setcode[16], int32 type, level, attribute, race,
    /// attack, defense, lscale, rscale, link_marker. The engine stand-in declares the same struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LocalCardData
    {
        public int Code;
        public int Alias;
        public fixed ushort Setcode[16];
        public int Type;
        public int Level;
        public int Attribute;
        public int Race;
        public int Attack;
        public int Defense;
        public int LScale;
        public int RScale;
        public int LinkMarker;

        /// <summary>Spreads a packed set code, four 16-bit set codes low first, into the slots.</summary>
        public void SetSetcode(long setcode)
        {
            for (int i = 0; i < 16; i++)
                Setcode[i] = i < 4 ? (ushort)(setcode >> (16 * i)) : (ushort)0;
        }
    }
}
