/*
 * Builds the game state that BoardEvaluator and BattlePredictor read from two client fields set up
 * by hand, one for the bot and one for the enemy. Monster and Spell place cards into the first
 * free zone of a side and set their controller. View turns the fields into a BoardView, while V
 * and Of build views directly without fields. Atks prints a side's attack values for short
 * assertions.
 */
using WindBot.Game;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;

namespace ZalriLin.Tests.Brains
{
    /// <summary>Two fields on the stand-in game's cards, filled by hand.</summary>
    internal sealed class Board
    {
        /// <summary>
        /// Which field is the enemy decides each card's controller in Put, so these two instances
        /// are compared by reference.
        /// </summary>
        public readonly ClientField Bot = new ClientField(), Enemy = new ClientField();

        public Board()
        {
            // Called in every constructor before the fields are set up.
            GameRoot.Load();
            Bot.Init(30, 0);
            Enemy.Init(30, 0);
            // Both sides start at 8000, which the tests' life-point figures are based on, such as
            // 7500 after a 500 loss.
            Bot.LifePoints = Enemy.LifePoints = 8000;
        }

        /// <summary>A monster in the side's first free zone, with the given stats.</summary>
        public ClientCard Monster(ClientField side, int atk, int def, CardPosition pos = CardPosition.FaceUpAttack, int id = 90010004)
            => Put(side.MonsterZone, side, new ClientCard(id, CardLocation.MonsterZone, 0, (int)pos) { Attack = atk, Defense = def });

        /// <summary>
        /// Spells default to face-up. A face-down position can be passed to test cards that are
        /// set.
        /// </summary>
        public ClientCard Spell(ClientField side, int id, CardPosition pos = CardPosition.FaceUpAttack)
            => Put(side.SpellZone, side, new ClientCard(id, CardLocation.SpellZone, 0, (int)pos));

        private ClientCard Put(ClientCard[] zone, ClientField side, ClientCard card)
        {
            // Array.IndexOf returns the first null slot, so cards fill zones from index 0 upward.
            // With every slot taken it returns -1, and the store below throws.
            card.Sequence = Array.IndexOf(zone, null);
            // The enemy controls its cards as player 1 and the bot as player 0.
            card.Controller = side == Enemy ? 1 : 0;
            return zone[card.Sequence] = card;
        }

        public BoardView View() => BoardView.From(Bot, Enemy);

        /// <summary>
        /// By default the monster is a known, face-up, attack-position monster with no threat.
        /// </summary>
        public static MonsterView V(int atk, int def = 0, bool attack = true, bool faceUp = true, bool known = true, float threat = 0f)
            => new MonsterView { Atk = atk, Def = def, AttackPos = attack, FaceUp = faceUp, Known = known, Threat = threat };

        /// <summary>
        /// The arrays are copied into new lists, so a projection that removes entries never changes
        /// the caller's array.
        /// </summary>
        public static BoardView Of(MonsterView[] bot, MonsterView[] enemy, int botLp = 8000, int enemyLp = 8000)
            => new BoardView { BotLp = botLp, EnemyLp = enemyLp, Bot = bot.ToList(), Enemy = enemy.ToList() };

        public static string Atks(List<MonsterView> side) => string.Join(", ", side.Select(v => v.Atk));
    }
}
