/*
 * Tests rule loading and card filters. BrainRules.Load reads rule JSON from a directory and turns
 * combos, responses and effect models into typed rules, dropping bad entries or warning about
 * them. EffectFilter.Matches checks a ClientCard against stat, race and id limits. Each test gets
 * a new temporary directory from the constructor, and Dispose deletes it. GameRoot.Load runs first
 * because the filter checks read printed levels, ATK and races by card id.
 */
using WindBot.Game;
using Xunit;
using YGOSharp.OCGWrapper.Enums;
using ZalriLin.Bot;

namespace ZalriLin.Tests.Brains
{
    public sealed class BrainRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own
        /// directory and no file leaks into another test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "zl-brain-" + Guid.NewGuid().ToString("N"));

        public BrainRulesTests()
        {
            GameRoot.Load();
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// The delete is recursive, so files written by Load (brain.json, alt.json) go with the
        /// directory.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// This writes only the one file and then loads the whole directory. Earlier writes in the
        /// same test stay on disk, and the named-file test depends on that.
        /// </summary>
        private BrainRules Load(string json, out string error, string file = "brain.json", string name = null)
        {
            File.WriteAllText(Path.Combine(dir, file), json);
            return BrainRules.Load(dir, out error, name);
        }

        [Fact]
        public void Load_ReadsCombosResponsesAndEffectModels()
        {
            BrainRules rules = Load("""
                {
                  "combos": [ null, { "name": "open", "oncePerTurn": false, "when": { "handHas": [90010021] },
                    "steps": [ { "card": 90010021, "action": "Summon" }, { "card": 0 }, null,
                               { "card": 90010028, "action": " SpecialSummon " }, { "card": 90010030, "action": "dance" },
                               { "card": 90010024, "action": "flip" } ] } ],
                  "responses": { "chain": { "90010034": " Always ", "90010033": "sometimes" },
                                 "yesNo": { "19753074": false, "1234567": true } },
                  "effects": {
                    "90010028": { "kind": "Destroy", "count": "all", "desc": 2 },
                    "90010031": { "kind": "heal", "scope": "self", "amount": 1000, "count": "3" },
                    "90010032": { "kind": "burn", "count": "two", "materials": -2, "enemyDraw": -1 },
                    "90010027": { "kind": "teleport" },
                    "90010029": null
                  }
                }
                """, out string error);
            Assert.Null(error);
            Assert.Equal(Path.Combine(dir, "brain.json"), rules.source);
            Combo combo = Assert.Single(rules.combos);
            Assert.False(combo.oncePerTurn);
            Assert.Equal(new[] { 90010021 }, combo.when.handHas);
            // The card-0 step and the null step drop out, as does the null combo. " SpecialSummon
            // " is trimmed and gives SpSummon, "dance" gives Activate and "flip" gives Repos.
            Assert.Equal(new[] { RuleAction.Summon, RuleAction.SpSummon, RuleAction.Activate, RuleAction.Repos },
                combo.steps.Select(s => s.Action));
            // " Always " is trimmed and read without case. The unrecognised "sometimes" gives
            // Default.
            Assert.Equal(ChainPolicy.Always, rules.responses.ChainPolicyOf(90010034));
            Assert.Equal(ChainPolicy.Default, rules.responses.ChainPolicyOf(90010033));
            // An exact prompt entry wins over the card it encodes; otherwise the card answers.
            Assert.False(rules.responses.YesNoFor(1234567 * 16 + 2));
            Assert.True(rules.responses.YesNoFor(1234567 * 16 + 3));
            Assert.Null(rules.responses.YesNoFor(5));
            // The null model and the unknown-kind model are both left out. Only the unknown kind
            // produces a warning.
            Assert.Equal(new[] { 90010028, 90010031, 90010032 }, rules.effects.Keys.OrderBy(k => k));
            Assert.Equal("effects.90010027: unknown kind 'teleport' (model ignored)", Assert.Single(rules.warnings));
            // "desc": 2 keys the model to that description. Asking for description 3 finds
            // nothing, while asking with no description returns the same instance.
            EffectModel destroy = rules.EffectFor(90010028, 2);
            Assert.Equal((EffectKind.Destroy, true, 0), (destroy.Kind, destroy.CountAll, destroy.Count));
            Assert.Null(rules.EffectFor(90010028, 3));
            Assert.Same(destroy, rules.EffectFor(90010028));
            EffectModel heal = rules.EffectFor(90010031);
            // "heal" is read as Gain, and the string "3" becomes the count 3.
            Assert.Equal((EffectKind.Gain, EffectScope.Self, 3), (heal.Kind, heal.Scope, heal.Count));
            EffectModel burn = rules.EffectFor(90010032);
            // The scope defaults to Enemy, and the unparseable "two" falls back to a count of 1.
            // The negative materials and enemyDraw are clamped to 0.
            Assert.Equal((EffectScope.Enemy, 1, 0, 0), (burn.Scope, burn.Count, burn.materials, burn.enemyDraw));
        }

        [Fact]
        public void Load_GivesEmptyRulesForNoFileAndAnErrorOnlyForBrokenJson()
        {
            // An empty path, a directory with no brain.json, and a JSON null all return the shared
            // Empty instance with no error.
            Assert.Same(BrainRules.Empty, BrainRules.Load("", out string error));
            Assert.Null(error);
            Assert.Same(BrainRules.Empty, BrainRules.Load(dir, out error));
            Assert.Null(error);
            Assert.Same(BrainRules.Empty, Load("null", out error));
            Assert.Null(error);
            // Truncated JSON also returns Empty, but the error starts with the file path and ": ".
            Assert.Same(BrainRules.Empty, Load("{ \"combos\": [", out error));
            Assert.StartsWith(Path.Combine(dir, "brain.json") + ": ", error);
        }

        [Fact]
        public void Load_ANamedFileReplacesBrainJsonAndAMissingOneFallsBackToIt()
        {
            // brain.json holds never [1] and alt.json holds keep [2].
            Load("""{ "never": [1] }""", out _);
            Load("""{ "keep": [2] }""", out _, "alt.json");
            // The name is trimmed. The named file replaces brain.json completely, so nothing from
            // brain.json's never list carries over.
            BrainRules named = BrainRules.Load(dir, out _, " alt.json ");
            Assert.Empty(named.never);
            Assert.Equal(new[] { 2 }, named.keep);
            // A named file that does not exist makes Load fall back to brain.json.
            Assert.Equal(new[] { 1 }, BrainRules.Load(dir, out _, "missing.json").never);
        }

        [Fact]
        public void Load_NullSectionsBecomeEmptyAndTheKeepListDropsZero()
        {
            BrainRules rules = Load("""
                { "priorities": null, "never": null, "combos": null, "positions": null, "effects": null,
                  "responses": { "chain": null, "yesNo": null, "options": null, "preferOptions": null },
                  "battle": null, "keep": [0, 90010018] }
                """, out string error);
            Assert.Null(error);
            // Every null section becomes empty, and the keep list drops the id 0.
            Assert.Equal(new[] { 90010018 }, rules.keep);
            Assert.False(rules.IsEmpty);
            Assert.Equal(ChainPolicy.Default, rules.responses.ChainPolicyOf(90010034));
            Assert.Null(rules.responses.YesNoFor(5));
            // A null battle section keeps the default of attacking face-down monsters.
            Assert.True(rules.battle.attackFacedown);
            Assert.Null(rules.EffectFor(90010028));
            // A keep list that holds only 0 ends up empty, so the rules count as empty.
            Assert.True(Load("""{ "keep": [0] }""", out _).IsEmpty);
            // Turning off face-down attacks is a rule of its own.
            Assert.False(Load("""{ "battle": { "attackFacedown": false } }""", out _).IsEmpty);
        }

        [Fact]
        public void Filter_MatchesOnWhatItCanSeeOfACardAndReadsPrintedRaceNames()
        {
            // An empty ids list puts no limit on the id, which is why the Guard card still
            // matches.
            var filter = new EffectFilter { levelMin = 4, atkMax = 1600, race = "Warrior", ids = new List<int>() };
            filter.Normalize();
            // Card 90010009 is a level 4 or higher Warrior with no more than 1600 printed ATK, so
            // it passes the filter.
            ClientCard Guard(CardLocation where, int position = (int)CardPosition.FaceUpAttack) => new ClientCard(90010009, where, 0, position);
            Assert.True(filter.Matches(Guard(CardLocation.MonsterZone)));
            // On the field the current ATK counts; elsewhere the printed one.
            Assert.False(filter.Matches(new ClientCard(90010009, CardLocation.MonsterZone, 0, 1) { Attack = 1700 }));
            // The same 1700 in the hand is ignored and the printed ATK is used, so the card
            // matches.
            Assert.True(filter.Matches(new ClientCard(90010009, CardLocation.Hand, 0, 1) { Attack = 1700 }));
            // A level of 0 falls back to the printed level; the printed race still counts.
            Assert.True(filter.Matches(new ClientCard(90010009, CardLocation.MonsterZone, 0, 1) { Level = 0, Race = 0 }));
            // A current level of 3 is below levelMin 4 and is used as it stands.
            Assert.False(filter.Matches(new ClientCard(90010009, CardLocation.MonsterZone, 0, 1) { Level = 3 }));
            // Race: the current or the printed race (an Insect here) may carry the bit.
            Assert.False(filter.Matches(new ClientCard(90010012, CardLocation.MonsterZone, 0, 1)));
            // Card 90010012 fails on its printed race alone. Setting a current race that carries
            // the Warrior bit makes it match.
            Assert.True(filter.Matches(new ClientCard(90010012, CardLocation.MonsterZone, 0, 1) { Race = 0x1 }));
            // A hidden card matches only a filter without stat requirements.
            Assert.False(filter.Matches(Guard(CardLocation.MonsterZone, (int)CardPosition.FaceDownDefence)));
            var faceDownOnly = new EffectFilter { faceup = false };
            faceDownOnly.Normalize();
            // A card with id 0 counts as unseen even in a face-up position, so a faceup:false
            // filter takes it. It rejects the known face-up Guard.
            Assert.True(faceDownOnly.Matches(new ClientCard(0, CardLocation.MonsterZone, 0, (int)CardPosition.FaceUpAttack)));
            Assert.False(faceDownOnly.Matches(Guard(CardLocation.MonsterZone)));
            var ids = new EffectFilter { ids = new List<int> { 90010010 } };
            ids.Normalize();
            // The ids list excludes every other card, including 90010009.
            Assert.False(ids.Matches(Guard(CardLocation.MonsterZone)));
            // Race names are trimmed and read without case, and both the "-Type" form and
            // hyphenated names are parsed. An unknown name gives 0.
            Assert.Equal((0x200, 0x8000, 0x100000, (int)CardRace.Dragon, 0), (EffectFilter.ParseRace("Winged Beast-Type"),
                EffectFilter.ParseRace("Beast-Warrior"), EffectFilter.ParseRace(" psychic "), EffectFilter.ParseRace("DRAGON"), EffectFilter.ParseRace("Unicorn")));
        }
    }
}
