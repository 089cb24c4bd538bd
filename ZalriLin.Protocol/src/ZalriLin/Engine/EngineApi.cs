using System;
using System.Runtime.InteropServices;

namespace ZalriLin.Engine;

/// <summary>
/// Bindings for the embedded duel engine's in-process API.
/// </summary>
public static class EngineApi
{
    private const string Library = "ygol-engine";

    /// <summary>Provide a script loader callback.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_script_reader(ScriptReader f);

    /// <summary>Provide a card loader callback.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_card_reader(CardReader f);

    /// <summary>Provide a message handler callback.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_message_handler(MessageHandler f);

    /// <summary>Create a new duel.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint create_duel(uint seed);

    /// <summary>Create a new duel from a seed sequence.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint create_duel_v2(uint[] seed_sequence);

    /// <summary>Create a new duel with creation flags.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint create_duel_ex(uint seed, uint create_flags);

    /// <summary>Create a new duel from a seed sequence, with creation flags.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint create_duel_v2_ex(uint[] seed_sequence, uint create_flags);

    /// <summary>Start a duel.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void start_duel(nint pduel, uint options);

    /// <summary>End a duel.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void end_duel(nint pduel);

    /// <summary>Set life points, initial draw count and normal draw count.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_player_info(nint pduel, int playerid, int lp, int startcount, int drawcount);

    /// <summary>Copy the log message into a buffer.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void get_log_message(nint pduel, byte[] buf);

    /// <returns>byte length of the message.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_message(nint pduel, byte[] buf);

    /// <summary>Resume a duel.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint process(nint pduel);

    /// <summary>Create a new card.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void new_card(nint pduel, uint code, byte owner, byte playerid, byte location, byte sequence, byte position);

    /// <summary>Create a new tag-partner card.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void new_tag_card(nint pduel, uint code, byte owner, byte location);

    /// <summary>Query a card location.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int query_card(nint pduel, byte playerid, byte location, byte sequence, uint query_flag, byte[] buf, int use_cache);

    /// <returns>the number of cards in the zone.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int query_field_count(nint pduel, byte playerid, byte location);

    /// <summary>query_flag selects the fields of the cards to query.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int query_field_card(nint pduel, byte playerid, byte location, uint query_flag, byte[] buf, int use_cache);

    /// <returns>byte length.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int query_field_info(nint pduel, byte[] buf);

    /// <summary>Set an integer response to a message query.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_responsei(nint pduel, int value);

    /// <summary>Set a byte-buffer response to a message query.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_responseb(nint pduel, byte[] buf);

    /// <summary>Preload a script.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int preload_script(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string script_name);

    /// <summary>Exported for convenient use as a ScriptReader callback.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe nint default_script_reader([MarshalAs(UnmanagedType.LPUTF8Str)] string script_name, int* len);

    /// <summary>Preview the attack of a card on a target, written into the buffer.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_preview_attack(nint pduel, byte playerid, byte location, byte sequence, byte target_location, byte target_sequence, byte[] @out);

    /// <summary>Query a player's tag cards into the buffer.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_query_tag_cards(nint pduel, byte playerid, byte[] @out);

    /// <summary>Read a registry value into out_buf.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_registry_value(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, byte[] out_buf);

    /// <summary>Set a registry value.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_registry_value(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>Read the registry keys into out_buf.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_registry_keys(nint pduel, byte[] out_buf);

    /// <summary>Clear the registry.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void clear_registry(nint pduel);

    /// <summary>Dump the registry into out_buf.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int dump_registry(nint pduel, byte[] out_buf);

    /// <summary>Restore a registry dump produced by dump_registry.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void load_registry(nint pduel, byte[] in_buf, int in_len);

    /// <summary>Size of a dump_lua_coverage dump.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_lua_coverage_dump_size(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>Dump one named Lua coverage into out_buf.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int dump_lua_coverage(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, byte[] out_buf, int out_len);

    /// <summary>Size of a dump_all_lua_coverages dump.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_all_lua_coverages_dump_size(nint pduel);

    /// <summary>Dump every Lua coverage into out_buf.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int dump_all_lua_coverages(nint pduel, byte[] out_buf, int out_len);

    /// <summary>Clear one named Lua coverage.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void clear_lua_coverage(nint pduel, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>Clear every Lua coverage.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void clear_all_lua_coverages(nint pduel);

    /// <summary>Add a card.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_add(nint pduel, uint code, byte owner, byte playerid, byte location, byte sequence, byte position);

    /// <summary>Move a card.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_move(nint pduel, byte playerid, byte location, byte sequence, byte dst_playerid, byte dst_location, byte dst_sequence, byte position);

    /// <summary>Remove a card.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_remove(nint pduel, byte playerid, byte location, byte sequence);

    /// <summary>Set a card's position.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_set_position(nint pduel, byte playerid, byte location, byte sequence, byte position);

    /// <summary>Set a player's life points.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_set_lp(nint pduel, byte playerid, int lp);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ygol_sb_reask(nint pduel);

    /// <summary>Start the server.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int start_server([MarshalAs(UnmanagedType.LPUTF8Str)] string args);

    /// <summary>Stop the server.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void stop_server();

    /// <summary>Runtime engine version.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ygol_engine_version();
}
