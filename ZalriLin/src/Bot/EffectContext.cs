using WindBot.Game;

namespace ZalriLin.Bot
{
    /// <summary>
    /// All card fields start null and must be checked before use. UnknownPower is 1500 unless set.
    /// </summary>
    public sealed class EffectContext
    {
        public ClientCard Source;
        public ClientCard Target;
        public ClientCard Attacker;
        public ClientCard Defender;
        public ClientCard EnemyChainCard;

        /// <summary>
        /// The ATK/DEF assumed for a card whose stats are hidden.
        /// </summary>
        public int UnknownPower = BoardEvaluator.DefaultUnknownPower;
    }
}
