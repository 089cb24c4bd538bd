using System;
using System.Runtime.InteropServices;

namespace ZalriLin.Engine;

/// <summary>
/// Leading byte of the engine's message, including the gaps in its numbering.
/// </summary>
public enum GameMessage : byte
{
    /// <summary>
    /// Each value is the leading byte of the engine's message as sent, so members are matched by
    /// number, never by name or order.
    /// </summary>
    Retry = 1,
    Hint = 2,
    /// <summary>
    /// No member holds 4 or 6; GameBehavior reads those two messages by casting the raw number, so
    /// giving either one a member changes nothing on the wire, but renumbering any member here
    /// breaks every reader that switches on it.
    /// </summary>
    Win = 5,
    UpdateCard = 7,
    SelectBattlecmd = 10,
    SelectIdlecmd = 11,
    SelectEffectyn = 12,
    SelectYesno = 13,
    SelectOption = 14,
    SelectCard = 15,
    SelectChain = 16,
    SelectPlace = 18,
    SelectPosition = 19,
    SelectTribute = 20,
    SelectCounter = 22,
    SelectSum = 23,
    SelectDisfield = 24,
    SortCard = 25,
    SelectUnselectCard = 26,
    ConfirmDecktop = 30,
    ConfirmCards = 31,
    ShuffleDeck = 32,
    ShuffleHand = 33,
    SwapGraveDeck = 35,
    ShuffleSetCard = 36,
    ReverseDeck = 37,
    DeckTop = 38,
    ShuffleExtra = 39,
    NewTurn = 40,
    NewPhase = 41,
    ConfirmExtratop = 42,
    Move = 50,
    PosChange = 53,
    Set = 54,
    Swap = 55,
    FieldDisabled = 56,
    Summoning = 60,
    Summoned = 61,
    Spsummoning = 62,
    Spsummoned = 63,
    Flipsummoning = 64,
    Flipsummoned = 65,
    Chaining = 70,
    Chained = 71,
    ChainSolving = 72,
    ChainSolved = 73,
    ChainEnd = 74,
    ChainNegated = 75,
    ChainDisabled = 76,
    RandomSelected = 81,
    BecomeTarget = 83,
    Draw = 90,
    Damage = 91,
    Recover = 92,
    Equip = 93,
    Lpupdate = 94,
    CardTarget = 96,
    CancelTarget = 97,
    PayLpcost = 100,
    AddCounter = 101,
    RemoveCounter = 102,
    Attack = 110,
    Battle = 111,
    AttackDisabled = 112,
    DamageStepStart = 113,
    DamageStepEnd = 114,
    MissedEffect = 120,
    TossCoin = 130,
    TossDice = 131,
    RockPaperScissors = 132,
    HandRes = 133,
    AnnounceRace = 140,
    AnnounceAttrib = 141,
    AnnounceCard = 142,
    AnnounceNumber = 143,
    CardHint = 160,
    TagSwap = 161,
    ReloadField = 162,
    AiName = 163,
    ShowHint = 164,
    PlayerHint = 165,
    MatchKill = 170,
    CustomMsg = 180,
    /// <summary>
    /// The largest value still fits the byte backing type; any new member has to stay at or below
    /// 255.
    /// </summary>
    ResetTime = 221,
}

/// <summary>Message-handler callback.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate uint MessageHandler(nint pduel, uint msg_type);

/// <summary>Script-reader callback.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint ScriptReader([MarshalAs(UnmanagedType.LPUTF8Str)] string script_name, int* len);

/// <summary>Card-reader callback.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate uint CardReader(uint code, IntPtr data);
