// Part of stubs/WindBot, the replacement of the outside bot library: written from the callers in
// this project. The values are the engine's bits, which the callers mix with raw engine ints.
namespace YGOSharp.OCGWrapper.Enums
{
    /// <summary>
    /// Unlike the library's enum, only the bits these callers use are named; Normal, Effect, Tuner
    /// and others are absent.
    /// </summary>
    public enum CardType
    {
        Monster = 0x1,
        Spell = 0x2,
        Trap = 0x4,
        Fusion = 0x40,
        Ritual = 0x80,
        Synchro = 0x2000,
        Token = 0x4000,
        Continuous = 0x20000,
        Equip = 0x40000,
        Field = 0x80000,
        Flip = 0x200000,
        Xyz = 0x800000,
        Link = 0x4000000,
    }

    public enum CardLocation
    {
        Deck = 0x1,
        Hand = 0x2,
        MonsterZone = 0x4,
        SpellZone = 0x8,
        Grave = 0x10,
        Removed = 0x20,
        Extra = 0x40,
    }

    public enum CardPosition
    {
        FaceUpAttack = 0x1,
        FaceDownAttack = 0x2,
        FaceUpDefence = 0x4,
        FaceDownDefence = 0x8,
    }

    public enum CardRace
    {
        Warrior = 0x1,
        SpellCaster = 0x2,
        Fairy = 0x4,
        Fiend = 0x8,
        Zombie = 0x10,
        Machine = 0x20,
        Aqua = 0x40,
        Pyro = 0x80,
        Rock = 0x100,
        WindBeast = 0x200,
        Plant = 0x400,
        Insect = 0x800,
        Thunder = 0x1000,
        Dragon = 0x2000,
        Beast = 0x4000,
        BeastWarrior = 0x8000,
        Dinosaur = 0x10000,
        Fish = 0x20000,
        SeaSerpent = 0x40000,
        Reptile = 0x80000,
        Psycho = 0x100000,
        DivineBeast = 0x200000,
        CreatorGod = 0x400000,
        Wyrm = 0x800000,
        Cyberse = 0x1000000,
        Illusion = 0x2000000,
    }

    public enum DuelPhase
    {
        Draw = 0x1,
        Standby = 0x2,
        Main1 = 0x4,
        BattleStart = 0x8,
        BattleStep = 0x10,
        Damage = 0x20,
        DamageCal = 0x40,
        Battle = 0x80,
        Main2 = 0x100,
        End = 0x200,
    }
}
