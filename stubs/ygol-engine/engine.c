/*
 * ygol-engine stand-in: a plain stand-in for the native duel engine.
 * Enough of the card game's rules, with no card scripts run, for two bots to
 * play a duel to its end. Deterministic: it has no randomness of its own (the
 * host shuffles and tosses the coin), so the same deck order and the same
 * answers replay the same duel. Messages, query records and answers follow
 * the layouts in shared/DESIGN.md ("The engine stand-in").
 * Where that text leaves a choice: a chain window alternates between the
 * players until one passes; continuous and field spells/traps stay face up
 * after resolving, every other one goes to the graveyard; a field spell uses
 * spell/trap slot 5; monsters use zones 0-4; the attack-target selection may
 * be cancelled, tribute and discard selections may not.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define API __declspec(dllexport)
#else
#define API __attribute__((visibility("default")))
#endif

#define ENGINE_VERSION "v1.4.1"

/* Mirrors LocalCardData (ZalriLin/src/Bot/BotContracts.cs). */
typedef struct {
    int32_t code;
    int32_t alias;
    uint16_t setcode[16];
    int32_t type, level, attribute, race, attack, defense, lscale, rscale, link_marker;
} card_data;

_Static_assert(sizeof(card_data) == 76, "card_data must match LocalCardData");

typedef uint32_t (*card_reader)(uint32_t code, card_data *data);
typedef uint8_t *(*script_reader)(const char *name, int *len);

enum { LOC_DECK = 0x1, LOC_HAND = 0x2, LOC_MZONE = 0x4, LOC_SZONE = 0x8,
       LOC_GRAVE = 0x10, LOC_REMOVED = 0x20, LOC_EXTRA = 0x40 };
enum { POS_FU_ATK = 0x1, POS_FD_ATK = 0x2, POS_FU_DEF = 0x4, POS_FD_DEF = 0x8,
       POS_FACEDOWN = 0xA };
enum { TYPE_MONSTER = 0x1, TYPE_SPELL = 0x2, TYPE_TRAP = 0x4, TYPE_FUSION = 0x40,
       TYPE_RITUAL = 0x80, TYPE_SYNCHRO = 0x2000, TYPE_TOKEN = 0x4000,
       TYPE_CONTINUOUS = 0x20000, TYPE_FIELD = 0x80000,
       TYPE_XYZ = 0x800000, TYPE_LINK = 0x4000000 };
enum { REASON_DESTROY = 0x1, REASON_RELEASE = 0x2, REASON_SUMMON = 0x10,
       REASON_BATTLE = 0x20, REASON_RULE = 0x400, REASON_DISCARD = 0x4000 };
enum { MSG_RETRY = 1, MSG_HINT = 2, MSG_WIN = 5, MSG_SELECT_BATTLECMD = 10,
       MSG_SELECT_IDLECMD = 11, MSG_SELECT_CARD = 15, MSG_SELECT_CHAIN = 16,
       MSG_SELECT_TRIBUTE = 20, MSG_NEW_TURN = 40, MSG_NEW_PHASE = 41, MSG_MOVE = 50,
       MSG_POS_CHANGE = 53, MSG_SET = 54, MSG_SUMMONING = 60, MSG_SUMMONED = 61,
       MSG_FLIPSUMMONING = 64, MSG_FLIPSUMMONED = 65, MSG_CHAINING = 70, MSG_CHAINED = 71,
       MSG_CHAIN_SOLVING = 72, MSG_CHAIN_SOLVED = 73, MSG_CHAIN_END = 74, MSG_DRAW = 90,
       MSG_DAMAGE = 91, MSG_ATTACK = 110, MSG_BATTLE = 111, MSG_DAMAGE_STEP_START = 113,
       MSG_DAMAGE_STEP_END = 114 };
enum { PH_DRAW = 0x1, PH_STANDBY = 0x2, PH_MAIN1 = 0x4, PH_BATTLE = 0x8,
       PH_MAIN2 = 0x100, PH_END = 0x200 };
enum { WIN_LP = 1, WIN_DECK = 2, DRAW_GAME = 2 };
enum { HINT_SELECTMSG = 3, HINT_RELEASE = 500, HINT_DISCARD = 501, HINT_ATTACKTARGET = 549 };

/* Where the duel stands between two steps of run(). */
enum { S_DEAL, S_TURN, S_DRAW, S_STANDBY, S_MAIN1, S_IDLE, S_BATTLE, S_BATTLECMD,
       S_MAIN2, S_END, S_DISCARD, S_CHAIN, S_SOLVE, S_DAMAGE };
/* What the pending prompt is. */
enum { P_NONE, P_IDLE, P_BATTLE, P_TRIBUTE, P_TARGET, P_DISCARD, P_CHAIN };

#define MAXLIST 255
#define MAXCHAIN 64
#define OUTCAP 0xFFF0
#define SAVECAP 0x4000

typedef struct card {
    card_data data;
    uint32_t code;
    uint8_t owner, con, loc, seq, pos;
    uint32_t reason;
    int arrived_turn, set_turn, poschg_turn, attack_turn;
} card;

typedef struct {
    card **v;
    int n, cap;
} pile;

typedef struct {
    int lp, start_count, draw_count;
    pile deck, hand, grave, removed, extra;
    card *mz[7], *sz[8];
} player;

typedef struct duel {
    player pl[2];
    pile all;
    uint32_t *scripts;
    int nscripts, capscripts;
    int turn, tp, phase, state, ended, summoned;
    /* the pending prompt and its option lists */
    int prompt, prompt_off;
    card *opt[6][MAXLIST];
    int nopt[6];
    int sel_min, sel_max, sel_cancel, to_bp, to_ep;
    /* context carried across prompts */
    card *pend, *atk, *target;
    int pend_set;
    card *chain[MAXCHAIN];
    int nchain, chain_ask, chain_ret;
    uint8_t resp[64];
    int resp_set;
    uint8_t out[OUTCAP];
    int len;
    uint8_t saved[SAVECAP];
    int nsaved;
} duel;

static card_reader g_card_reader;
static script_reader g_script_reader;

/* ---------------------------------------------------------------- output */

static void w8(duel *d, uint32_t v) { if (d->len < OUTCAP) d->out[d->len++] = (uint8_t)v; }
static void w16(duel *d, uint32_t v) { w8(d, v); w8(d, v >> 8); }
static void w32(duel *d, uint32_t v) { w16(d, v); w16(d, v >> 16); }
static void wloc(duel *d, const card *c)
{
    if (!c) { w32(d, 0); return; }
    w8(d, c->con); w8(d, c->loc); w8(d, c->seq); w8(d, c->pos);
}
static void put32(uint8_t *b, uint32_t v)
{
    b[0] = (uint8_t)v; b[1] = (uint8_t)(v >> 8); b[2] = (uint8_t)(v >> 16); b[3] = (uint8_t)(v >> 24);
}
static int32_t get32(const uint8_t *b)
{
    return (int32_t)((uint32_t)b[0] | (uint32_t)b[1] << 8 | (uint32_t)b[2] << 16 | (uint32_t)b[3] << 24);
}

/* ---------------------------------------------------------------- piles */

static void pile_push(pile *p, card *c)
{
    if (p->n == p->cap) {
        int cap = p->cap ? p->cap * 2 : 64;
        card **v = realloc(p->v, (size_t)cap * sizeof *v);
        if (!v) return;
        p->v = v; p->cap = cap;
    }
    p->v[p->n++] = c;
}

static void pile_renumber(pile *p)
{
    for (int i = 0; i < p->n; i++) p->v[i]->seq = (uint8_t)i;
}

static pile *pile_of(duel *d, int p, int loc)
{
    player *pl = &d->pl[p & 1];
    switch (loc) {
    case LOC_DECK: return &pl->deck;
    case LOC_HAND: return &pl->hand;
    case LOC_GRAVE: return &pl->grave;
    case LOC_REMOVED: return &pl->removed;
    case LOC_EXTRA: return &pl->extra;
    default: return NULL;
    }
}

/* Takes a card out of wherever it is. */
static void detach(duel *d, card *c)
{
    player *pl = &d->pl[c->con & 1];
    if (c->loc == LOC_MZONE) { if (c->seq < 7 && pl->mz[c->seq] == c) pl->mz[c->seq] = NULL; return; }
    if (c->loc == LOC_SZONE) { if (c->seq < 8 && pl->sz[c->seq] == c) pl->sz[c->seq] = NULL; return; }
    pile *p = pile_of(d, c->con, c->loc);
    if (!p) return;
    for (int i = 0; i < p->n; i++) {
        if (p->v[i] != c) continue;
        memmove(p->v + i, p->v + i + 1, (size_t)(p->n - i - 1) * sizeof *p->v);
        p->n--;
        pile_renumber(p);
        return;
    }
}

/* Puts a detached card at loc (seq counts only for the two zones). */
static void attach(duel *d, card *c, int con, int loc, int seq, int pos)
{
    player *pl = &d->pl[con & 1];
    c->con = (uint8_t)(con & 1); c->loc = (uint8_t)loc; c->pos = (uint8_t)pos;
    if (loc == LOC_MZONE) { pl->mz[seq] = c; c->seq = (uint8_t)seq; return; }
    if (loc == LOC_SZONE) { pl->sz[seq] = c; c->seq = (uint8_t)seq; return; }
    pile *p = pile_of(d, con, loc);
    pile_push(p, c);
    c->seq = (uint8_t)(p->n - 1);
}

/* Moves a card and tells it with MSG_MOVE. */
static void move_card(duel *d, card *c, int loc, int seq, int pos, uint32_t reason)
{
    w8(d, MSG_MOVE); w32(d, c->code); wloc(d, c);
    detach(d, c);
    c->reason = reason;
    if (loc == LOC_MZONE || loc == LOC_SZONE) c->arrived_turn = d->turn;
    /* the zones stay on the controller's side; piles are the owner's */
    attach(d, c, loc == LOC_MZONE || loc == LOC_SZONE ? c->con : c->owner, loc, seq, pos);
    wloc(d, c); w32(d, reason);
}

/* ---------------------------------------------------------------- card facts */

static int level_of(const card *c) { return c->data.level & 0xFF; }
static int is_monster(const card *c) { return (c->data.type & TYPE_MONSTER) != 0; }
static int is_spell(const card *c) { return (c->data.type & TYPE_SPELL) != 0; }
static int is_trap(const card *c) { return (c->data.type & TYPE_TRAP) != 0; }
static int atk_of(const card *c) { return c->data.attack < 0 ? 0 : c->data.attack; }
static int def_of(const card *c)
{
    return (c->data.type & TYPE_LINK) || c->data.defense < 0 ? 0 : c->data.defense;
}
static int tributes_for(const card *c)
{
    int lv = level_of(c);
    return lv >= 7 ? 2 : lv >= 5 ? 1 : 0;
}
static int normal_summonable(const card *c)
{
    return is_monster(c) &&
        !(c->data.type & (TYPE_FUSION | TYPE_RITUAL | TYPE_SYNCHRO | TYPE_XYZ | TYPE_LINK | TYPE_TOKEN));
}
static int stays_on_field(const card *c) { return (c->data.type & (TYPE_CONTINUOUS | TYPE_FIELD)) != 0; }
static uint32_t desc_of(const card *c) { return c->code << 4; }

static int monster_count(duel *d, int p)
{
    int n = 0;
    for (int i = 0; i < 7; i++) n += d->pl[p].mz[i] != NULL;
    return n;
}
static int free_mzone(duel *d, int p)
{
    for (int i = 0; i < 5; i++) if (!d->pl[p].mz[i]) return i;
    return -1;
}
static int free_szone(duel *d, int p, const card *c)
{
    if (is_spell(c) && (c->data.type & TYPE_FIELD)) return d->pl[p].sz[5] ? -1 : 5;
    for (int i = 0; i < 5; i++) if (!d->pl[p].sz[i]) return i;
    return -1;
}
static int can_summon(duel *d, const card *c)
{
    if (d->summoned || !normal_summonable(c)) return 0;
    int need = tributes_for(c);
    return need ? monster_count(d, d->tp) >= need : free_mzone(d, d->tp) >= 0;
}
/* A set trap from an earlier turn, still face-down. */
static int trap_ready(duel *d, const card *c)
{
    return c && is_trap(c) && (c->pos & POS_FACEDOWN) && c->set_turn < d->turn;
}
static int can_activate(duel *d, const card *c)
{
    if (c->loc == LOC_HAND)
        return is_spell(c) && free_szone(d, c->con, c) >= 0;
    if (c->loc != LOC_SZONE || !(c->pos & POS_FACEDOWN)) return 0;
    return is_trap(c) ? trap_ready(d, c) : is_spell(c);
}

/* ---------------------------------------------------------------- end of duel */

static void win(duel *d, int winner, int reason)
{
    w8(d, MSG_WIN); w8(d, winner); w8(d, reason);
    d->ended = 1;
    d->prompt = P_NONE;
}

static int check_lp(duel *d)
{
    int out0 = d->pl[0].lp <= 0, out1 = d->pl[1].lp <= 0;
    if (out0 && out1) win(d, DRAW_GAME, WIN_LP);
    else if (out0) win(d, 1, WIN_LP);
    else if (out1) win(d, 0, WIN_LP);
    return d->ended;
}

static void damage(duel *d, int p, int amount)
{
    if (amount <= 0) return;
    w8(d, MSG_DAMAGE); w8(d, p); w32(d, (uint32_t)amount);
    d->pl[p].lp -= amount;
    if (d->pl[p].lp < 0) d->pl[p].lp = 0;
}

/* ---------------------------------------------------------------- prompts */

static void begin_prompt(duel *d, int kind)
{
    d->prompt = kind;
    d->prompt_off = d->len;
}

static void hint_select(duel *d, int p, uint32_t what)
{
    w8(d, MSG_HINT); w8(d, HINT_SELECTMSG); w8(d, p); w32(d, what);
}

static void wentry(duel *d, const card *c, int hide_facedown)
{
    w32(d, hide_facedown && (c->pos & POS_FACEDOWN) ? 0 : c->code);
    w8(d, c->con); w8(d, c->loc); w8(d, c->seq);
}

static void add_opt(duel *d, int list, card *c)
{
    if (d->nopt[list] < MAXLIST) d->opt[list][d->nopt[list]++] = c;
}

/* SELECT_CARD / SELECT_TRIBUTE over opt[0]. */
static void select_cards(duel *d, int msg, int kind, int p, uint32_t hint, int cancel, int min, int max,
                         int hide_facedown)
{
    begin_prompt(d, kind);
    hint_select(d, p, hint);
    d->sel_min = min; d->sel_max = max; d->sel_cancel = cancel;
    w8(d, msg); w8(d, p); w8(d, cancel); w8(d, min); w8(d, max);
    w8(d, d->nopt[0]);
    for (int i = 0; i < d->nopt[0]; i++) {
        wentry(d, d->opt[0][i], hide_facedown);
        w8(d, msg == MSG_SELECT_TRIBUTE ? 1 : 0);
    }
}

static void prompt_idle(duel *d)
{
    int p = d->tp;
    player *pl = &d->pl[p];
    memset(d->nopt, 0, sizeof d->nopt);
    for (int i = 0; i < pl->hand.n; i++) {
        card *c = pl->hand.v[i];
        if (can_summon(d, c)) { add_opt(d, 0, c); add_opt(d, 3, c); }
        if ((is_spell(c) || is_trap(c)) && free_szone(d, p, c) >= 0) add_opt(d, 4, c);
    }
    for (int i = 0; i < 7; i++) {
        card *c = pl->mz[i];
        if (c && c->arrived_turn != d->turn && c->poschg_turn != d->turn && c->pos != POS_FD_ATK)
            add_opt(d, 2, c);
    }
    for (int i = 0; i < pl->hand.n; i++)
        if (can_activate(d, pl->hand.v[i])) add_opt(d, 5, pl->hand.v[i]);
    for (int i = 0; i < 8; i++)
        if (pl->sz[i] && can_activate(d, pl->sz[i])) add_opt(d, 5, pl->sz[i]);
    d->to_bp = d->phase == PH_MAIN1 && d->turn > 1;
    d->to_ep = 1;

    begin_prompt(d, P_IDLE);
    w8(d, MSG_SELECT_IDLECMD); w8(d, p);
    for (int l = 0; l < 5; l++) {
        w8(d, d->nopt[l]);
        for (int i = 0; i < d->nopt[l]; i++) wentry(d, d->opt[l][i], 0);
    }
    w8(d, d->nopt[5]);
    for (int i = 0; i < d->nopt[5]; i++) { wentry(d, d->opt[5][i], 0); w32(d, desc_of(d->opt[5][i])); }
    w8(d, d->to_bp); w8(d, d->to_ep); w8(d, 0);
}

static void prompt_battle(duel *d)
{
    int p = d->tp;
    player *pl = &d->pl[p];
    int direct = monster_count(d, 1 - p) == 0;
    memset(d->nopt, 0, sizeof d->nopt);
    for (int i = 0; i < 8; i++)
        if (trap_ready(d, pl->sz[i])) add_opt(d, 0, pl->sz[i]);
    for (int i = 0; i < 7; i++) {
        card *c = pl->mz[i];
        if (c && c->pos == POS_FU_ATK && c->attack_turn != d->turn) add_opt(d, 1, c);
    }
    begin_prompt(d, P_BATTLE);
    w8(d, MSG_SELECT_BATTLECMD); w8(d, p);
    w8(d, d->nopt[0]);
    for (int i = 0; i < d->nopt[0]; i++) { wentry(d, d->opt[0][i], 0); w32(d, desc_of(d->opt[0][i])); }
    w8(d, d->nopt[1]);
    for (int i = 0; i < d->nopt[1]; i++) { wentry(d, d->opt[1][i], 0); w8(d, direct); }
    w8(d, 1); w8(d, 1);
}

/* Offers chain_ask the chance to chain a set trap; false when it has none. */
static int prompt_chain(duel *d)
{
    int p = d->chain_ask;
    memset(d->nopt, 0, sizeof d->nopt);
    for (int i = 0; i < 8; i++)
        if (trap_ready(d, d->pl[p].sz[i])) add_opt(d, 0, d->pl[p].sz[i]);
    if (!d->nopt[0] || d->nchain >= MAXCHAIN) return 0;
    begin_prompt(d, P_CHAIN);
    w8(d, MSG_SELECT_CHAIN); w8(d, p); w8(d, d->nopt[0]); w8(d, 0); w32(d, 0); w32(d, 0);
    for (int i = 0; i < d->nopt[0]; i++) {
        card *c = d->opt[0][i];
        w8(d, 0); w8(d, 0); w32(d, c->code); w8(d, c->con); w8(d, c->loc); w8(d, c->seq); w8(d, 0);
        w32(d, desc_of(c));
    }
    return 1;
}

/* ---------------------------------------------------------------- actions */

static void draw_cards(duel *d, int p, int n)
{
    pile *deck = &d->pl[p].deck;
    card *drawn[MAXLIST];
    int k = 0;
    for (; k < n && k < MAXLIST && deck->n > 0; k++) {
        card *c = deck->v[deck->n - 1];
        detach(d, c);
        c->reason = REASON_RULE;
        attach(d, c, p, LOC_HAND, 0, POS_FU_ATK);
        drawn[k] = c;
    }
    w8(d, MSG_DRAW); w8(d, p); w8(d, k);
    for (int i = 0; i < k; i++) w32(d, drawn[i]->code);
}

static void do_summon(duel *d, card *c, int set)
{
    int slot = free_mzone(d, d->tp);
    if (slot < 0) return;
    d->summoned = 1;
    if (set) {
        move_card(d, c, LOC_MZONE, slot, POS_FD_DEF, REASON_RULE);
        w8(d, MSG_SET); w32(d, c->code); wloc(d, c);
    } else {
        move_card(d, c, LOC_MZONE, slot, POS_FU_ATK, REASON_SUMMON);
        w8(d, MSG_SUMMONING); w32(d, c->code); wloc(d, c);
        w8(d, MSG_SUMMONED);
    }
}

static void pos_change(duel *d, card *c, int pos)
{
    w8(d, MSG_POS_CHANGE); w32(d, c->code); w8(d, c->con); w8(d, c->loc); w8(d, c->seq);
    w8(d, c->pos); w8(d, pos);
    c->pos = (uint8_t)pos;
}

static void reposition(duel *d, card *c)
{
    c->poschg_turn = d->turn;
    if (c->pos == POS_FD_DEF) {
        pos_change(d, c, POS_FU_ATK);
        w8(d, MSG_FLIPSUMMONING); w32(d, c->code); wloc(d, c);
        w8(d, MSG_FLIPSUMMONED);
    } else {
        pos_change(d, c, c->pos == POS_FU_ATK ? POS_FU_DEF : POS_FU_ATK);
    }
}

static void set_spell(duel *d, card *c)
{
    int slot = free_szone(d, d->tp, c);
    if (slot < 0) return;
    move_card(d, c, LOC_SZONE, slot, POS_FD_DEF, REASON_RULE);
    c->set_turn = d->turn;
    w8(d, MSG_SET); w32(d, c->code); wloc(d, c);
}

/* Adds a chain link: the card goes face up on the field. */
static void activate(duel *d, card *c)
{
    if (c->loc == LOC_HAND) {
        int slot = free_szone(d, c->con, c);
        if (slot < 0) return;
        move_card(d, c, LOC_SZONE, slot, POS_FU_ATK, 0);
    } else {
        pos_change(d, c, POS_FU_ATK);
    }
    d->chain[d->nchain++] = c;
    w8(d, MSG_CHAINING); w32(d, c->code); wloc(d, c);
    w8(d, c->con); w8(d, c->loc); w8(d, c->seq); w32(d, desc_of(c)); w8(d, d->nchain);
    w8(d, MSG_CHAINED); w8(d, d->nchain);
}

/* Opens a chain window; after it (and the chain, if any) the duel goes on at ret. */
static void open_chain(duel *d, int ask, int ret)
{
    d->chain_ask = ask;
    d->chain_ret = ret;
    d->state = S_CHAIN;
}

static void resolve_chain(duel *d)
{
    for (int i = d->nchain; i >= 1; i--) {
        card *c = d->chain[i - 1];
        w8(d, MSG_CHAIN_SOLVING); w8(d, i);
        w8(d, MSG_CHAIN_SOLVED); w8(d, i);
        if (c->loc == LOC_SZONE && !stays_on_field(c)) move_card(d, c, LOC_GRAVE, 0, POS_FU_ATK, REASON_RULE);
    }
    d->nchain = 0;
    w8(d, MSG_CHAIN_END);
}

static void declare_attack(duel *d, card *a, card *t)
{
    a->attack_turn = d->turn;
    d->atk = a; d->target = t;
    w8(d, MSG_ATTACK); wloc(d, a); wloc(d, t);
    d->nchain = 0;
    open_chain(d, 1 - d->tp, S_DAMAGE);
}

static void damage_step(duel *d)
{
    card *a = d->atk, *t = d->target;
    int p = d->tp;
    w8(d, MSG_DAMAGE_STEP_START);
    if (!t) {
        damage(d, 1 - p, atk_of(a));
    } else {
        if (t->pos & POS_FACEDOWN) pos_change(d, t, t->pos == POS_FD_DEF ? POS_FU_DEF : POS_FU_ATK);
        int av = atk_of(a), ad = 0, td = 0, hurt = -1, amount = 0;
        if (t->pos == POS_FU_ATK) {
            int tv = atk_of(t);
            if (av > tv) { td = 1; hurt = 1 - p; amount = av - tv; }
            else if (av < tv) { ad = 1; hurt = p; amount = tv - av; }
            else { ad = td = 1; }
        } else {
            int tv = def_of(t);
            if (av > tv) td = 1;
            else if (av < tv) { hurt = p; amount = tv - av; }
        }
        w8(d, MSG_BATTLE);
        wloc(d, a); w32(d, (uint32_t)atk_of(a)); w32(d, (uint32_t)def_of(a)); w8(d, ad);
        wloc(d, t); w32(d, (uint32_t)atk_of(t)); w32(d, (uint32_t)def_of(t)); w8(d, td);
        if (hurt >= 0) damage(d, hurt, amount);
        if (ad) move_card(d, a, LOC_GRAVE, 0, POS_FU_ATK, REASON_DESTROY | REASON_BATTLE);
        if (td) move_card(d, t, LOC_GRAVE, 0, POS_FU_ATK, REASON_DESTROY | REASON_BATTLE);
    }
    w8(d, MSG_DAMAGE_STEP_END);
    d->atk = d->target = NULL;
    if (!check_lp(d)) d->state = S_BATTLECMD;
}

/* ---------------------------------------------------------------- the duel loop */

static void run(duel *d)
{
    while (!d->ended && d->prompt == P_NONE) {
        int p = d->tp;
        switch (d->state) {
        case S_DEAL:
            for (int q = 0; q < 2; q++) {
                pile *h = &d->pl[q].hand;
                w8(d, MSG_DRAW); w8(d, q); w8(d, h->n);
                for (int i = 0; i < h->n; i++) w32(d, h->v[i]->code);
            }
            d->state = S_TURN;
            break;
        case S_TURN:
            if (++d->turn > 1) d->tp = 1 - d->tp;
            d->summoned = 0;
            w8(d, MSG_NEW_TURN); w8(d, d->tp);
            d->state = S_DRAW;
            break;
        case S_DRAW:
            d->phase = PH_DRAW;
            w8(d, MSG_NEW_PHASE); w16(d, PH_DRAW);
            if (d->turn > 1 && d->pl[p].draw_count > 0) {
                if (d->pl[p].deck.n < d->pl[p].draw_count) { win(d, 1 - p, WIN_DECK); break; }
                draw_cards(d, p, d->pl[p].draw_count);
            }
            d->state = S_STANDBY;
            break;
        case S_STANDBY:
            d->phase = PH_STANDBY;
            w8(d, MSG_NEW_PHASE); w16(d, PH_STANDBY);
            d->state = S_MAIN1;
            break;
        case S_MAIN1:
            d->phase = PH_MAIN1;
            w8(d, MSG_NEW_PHASE); w16(d, PH_MAIN1);
            d->state = S_IDLE;
            break;
        case S_IDLE:
            prompt_idle(d);
            break;
        case S_BATTLE:
            d->phase = PH_BATTLE;
            w8(d, MSG_NEW_PHASE); w16(d, PH_BATTLE);
            d->state = S_BATTLECMD;
            break;
        case S_BATTLECMD:
            prompt_battle(d);
            break;
        case S_MAIN2:
            d->phase = PH_MAIN2;
            w8(d, MSG_NEW_PHASE); w16(d, PH_MAIN2);
            d->state = S_IDLE;
            break;
        case S_END:
            d->phase = PH_END;
            w8(d, MSG_NEW_PHASE); w16(d, PH_END);
            d->state = S_DISCARD;
            break;
        case S_DISCARD: {
            pile *h = &d->pl[p].hand;
            if (h->n <= 6) { d->state = S_TURN; break; }
            memset(d->nopt, 0, sizeof d->nopt);
            for (int i = 0; i < h->n; i++) add_opt(d, 0, h->v[i]);
            int k = h->n - 6;
            select_cards(d, MSG_SELECT_CARD, P_DISCARD, p, HINT_DISCARD, 0, k, k, 0);
            break;
        }
        case S_CHAIN:
            if (!prompt_chain(d)) d->state = d->nchain ? S_SOLVE : d->chain_ret;
            break;
        case S_SOLVE:
            resolve_chain(d);
            d->state = d->chain_ret;
            break;
        case S_DAMAGE:
            damage_step(d);
            break;
        default:
            win(d, DRAW_GAME, 0);
            break;
        }
    }
}

/* Reads the selection answer "count, then indices" into sel; -1 = cancelled, 0 = invalid. */
static int read_selection(duel *d, card **sel)
{
    if (d->sel_cancel && get32(d->resp) == -1) return -1;
    int n = d->resp[0];
    if (n < d->sel_min || n > d->sel_max || n > 63) return 0;
    for (int i = 0; i < n; i++) {
        int idx = d->resp[1 + i];
        if (idx >= d->nopt[0]) return 0;
        for (int j = 0; j < i; j++) if (d->resp[1 + j] == idx) return 0;
        sel[i] = d->opt[0][idx];
    }
    return n;
}

/* Applies the answer to the pending prompt; false (and nothing changed) when it is out of range. */
static int answer(duel *d)
{
    int32_t v = get32(d->resp);
    uint32_t cmd = (uint32_t)v & 0xFFFF, idx = ((uint32_t)v >> 16) & 0xFFFF;
    card *sel[64];
    int kind = d->prompt;
    switch (kind) {
    case P_IDLE:
        if (cmd <= 5 && idx >= (uint32_t)d->nopt[cmd]) return 0;
        if ((cmd == 6 && !d->to_bp) || (cmd == 7 && !d->to_ep) || cmd == 1 || cmd > 7) return 0;
        d->prompt = P_NONE;
        d->state = S_IDLE;
        if (cmd == 0 || cmd == 3) {
            card *c = d->opt[cmd][idx];
            int need = tributes_for(c);
            if (!need) { do_summon(d, c, cmd == 3); break; }
            d->pend = c; d->pend_set = cmd == 3;
            memset(d->nopt, 0, sizeof d->nopt);
            for (int i = 0; i < 7; i++) if (d->pl[d->tp].mz[i]) add_opt(d, 0, d->pl[d->tp].mz[i]);
            select_cards(d, MSG_SELECT_TRIBUTE, P_TRIBUTE, d->tp, HINT_RELEASE, 0, need, need, 0);
        } else if (cmd == 2) reposition(d, d->opt[2][idx]);
        else if (cmd == 4) set_spell(d, d->opt[4][idx]);
        else if (cmd == 5) { d->nchain = 0; activate(d, d->opt[5][idx]); open_chain(d, 1 - d->tp, S_IDLE); }
        else if (cmd == 6) d->state = S_BATTLE;
        else d->state = S_END;
        return 1;
    case P_BATTLE:
        if (cmd > 3 || (cmd <= 1 && idx >= (uint32_t)d->nopt[cmd])) return 0;
        d->prompt = P_NONE;
        d->state = S_BATTLECMD;
        if (cmd == 0) { d->nchain = 0; activate(d, d->opt[0][idx]); open_chain(d, 1 - d->tp, S_BATTLECMD); }
        else if (cmd == 1) {
            card *a = d->opt[1][idx];
            int o = 1 - d->tp;
            if (!monster_count(d, o)) { declare_attack(d, a, NULL); break; }
            d->pend = a;
            memset(d->nopt, 0, sizeof d->nopt);
            for (int i = 0; i < 7; i++) if (d->pl[o].mz[i]) add_opt(d, 0, d->pl[o].mz[i]);
            select_cards(d, MSG_SELECT_CARD, P_TARGET, d->tp, HINT_ATTACKTARGET, 1, 1, 1, 1);
        } else if (cmd == 2) d->state = S_MAIN2;
        else d->state = S_END;
        return 1;
    case P_TRIBUTE: {
        int n = read_selection(d, sel);
        if (n <= 0) return 0;
        d->prompt = P_NONE;
        for (int i = 0; i < n; i++) move_card(d, sel[i], LOC_GRAVE, 0, POS_FU_ATK, REASON_RELEASE | REASON_SUMMON);
        do_summon(d, d->pend, d->pend_set);
        d->pend = NULL;
        d->state = S_IDLE;
        return 1;
    }
    case P_TARGET: {
        int n = read_selection(d, sel);
        if (n == 0) return 0;
        d->prompt = P_NONE;
        if (n < 0) d->state = S_BATTLECMD;
        else declare_attack(d, d->pend, sel[0]);
        d->pend = NULL;
        return 1;
    }
    case P_DISCARD: {
        int n = read_selection(d, sel);
        if (n <= 0) return 0;
        d->prompt = P_NONE;
        for (int i = 0; i < n; i++) move_card(d, sel[i], LOC_GRAVE, 0, POS_FU_ATK, REASON_DISCARD | REASON_RULE);
        d->state = S_TURN;
        return 1;
    }
    case P_CHAIN:
        if (v != -1 && (v < 0 || v >= d->nopt[0])) return 0;
        d->prompt = P_NONE;
        if (v == -1) { d->state = d->nchain ? S_SOLVE : d->chain_ret; return 1; }
        activate(d, d->opt[0][v]);
        d->chain_ask = 1 - d->chain_ask;
        d->state = S_CHAIN;
        return 1;
    default:
        return 0;
    }
    return 1;
}

/* ---------------------------------------------------------------- query records */

static int put_record(uint8_t *o, const card *c, uint32_t flags, int public_)
{
    int p = 8;
    uint32_t f = flags & 0xFFFFFF;
    int xyz = (c->data.type & TYPE_XYZ) != 0, link = (c->data.type & TYPE_LINK) != 0;
    for (uint32_t bit = 1; bit <= 0x800000; bit <<= 1) {
        if (!(f & bit)) continue;
        uint32_t v = 0;
        switch (bit) {
        case 0x1: v = c->code; break;
        case 0x2: v = c->con | (uint32_t)c->loc << 8 | (uint32_t)c->seq << 16 | (uint32_t)c->pos << 24; break;
        case 0x4: v = (uint32_t)c->data.alias; break;
        case 0x8: v = (uint32_t)c->data.type; break;
        case 0x10: v = xyz || link ? 0 : (uint32_t)level_of(c); break;
        case 0x20: v = xyz ? (uint32_t)level_of(c) : 0; break;
        case 0x40: v = (uint32_t)c->data.attribute; break;
        case 0x80: v = (uint32_t)c->data.race; break;
        case 0x100: case 0x400: v = (uint32_t)c->data.attack; break;
        case 0x200: case 0x800: v = (uint32_t)def_of(c); break;
        case 0x1000: v = c->reason; break;
        case 0x40000: v = c->owner; break;
        case 0x100000: v = (uint32_t)public_; break;
        case 0x200000: v = (uint32_t)c->data.lscale; break;
        case 0x400000: v = (uint32_t)c->data.rscale; break;
        case 0x800000:
            put32(o + p, link ? (uint32_t)level_of(c) : 0); p += 4;
            v = link ? (uint32_t)c->data.link_marker : 0;
            break;
        default: v = 0; break; /* reason card, equip card, and the empty counted lists */
        }
        put32(o + p, v); p += 4;
    }
    put32(o, (uint32_t)p);
    put32(o + 4, f);
    return p;
}

/* ---------------------------------------------------------------- exports */

API void set_card_reader(card_reader f) { g_card_reader = f; }
API void set_script_reader(script_reader f) { g_script_reader = f; }

API intptr_t create_duel(uint32_t seed)
{
    (void)seed; /* no randomness of its own */
    duel *d = calloc(1, sizeof *d);
    if (!d) return 0;
    for (int p = 0; p < 2; p++) {
        d->pl[p].lp = 8000;
        d->pl[p].start_count = 5;
        d->pl[p].draw_count = 1;
    }
    return (intptr_t)d;
}

API void set_player_info(intptr_t h, int32_t p, int32_t lp, int32_t startcount, int32_t drawcount)
{
    duel *d = (duel *)h;
    if (!d || p < 0 || p > 1) return;
    if (lp > 0) d->pl[p].lp = lp;
    if (startcount >= 0) d->pl[p].start_count = startcount;
    if (drawcount >= 0) d->pl[p].draw_count = drawcount;
}

static void load_script(duel *d, uint32_t code)
{
    for (int i = 0; i < d->nscripts; i++) if (d->scripts[i] == code) return;
    if (d->nscripts == d->capscripts) {
        int cap = d->capscripts ? d->capscripts * 2 : 32;
        uint32_t *v = realloc(d->scripts, (size_t)cap * sizeof *v);
        if (!v) return;
        d->scripts = v; d->capscripts = cap;
    }
    d->scripts[d->nscripts++] = code;
    if (g_script_reader) {
        char name[64];
        int len = 0;
        snprintf(name, sizeof name, "script/c%u.lua", code);
        g_script_reader(name, &len); /* read and ignored: no script is run */
    }
}

API void new_card(intptr_t h, uint32_t code, uint8_t owner, uint8_t playerid, uint8_t location, uint8_t sequence,
                  uint8_t position)
{
    duel *d = (duel *)h;
    if (!d) return;
    int con = playerid & 1;
    if ((location == LOC_MZONE && (sequence > 6 || d->pl[con].mz[sequence])) ||
        (location == LOC_SZONE && (sequence > 7 || d->pl[con].sz[sequence])) ||
        (location != LOC_MZONE && location != LOC_SZONE && !pile_of(d, con, location)))
        return;
    card *c = calloc(1, sizeof *c);
    if (!c) return;
    if (g_card_reader) g_card_reader(code, &c->data);
    c->code = code;
    c->owner = owner & 1;
    c->arrived_turn = c->set_turn = c->poschg_turn = c->attack_turn = -1;
    pile_push(&d->all, c);
    attach(d, c, con, location, sequence, position);
    load_script(d, code);
}

API int32_t query_field_count(intptr_t h, uint8_t playerid, uint8_t location)
{
    duel *d = (duel *)h;
    if (!d || playerid > 1) return 0;
    int n = 0;
    if (location == LOC_MZONE) return monster_count(d, playerid);
    if (location == LOC_SZONE) { for (int i = 0; i < 8; i++) n += d->pl[playerid].sz[i] != NULL; return n; }
    pile *p = pile_of(d, playerid, location);
    return p ? p->n : 0;
}

API int32_t query_field_card(intptr_t h, uint8_t playerid, uint8_t location, uint32_t query_flag, uint8_t *buf,
                             int32_t use_cache)
{
    (void)use_cache;
    duel *d = (duel *)h;
    if (!d || !buf || playerid > 1) return 0;
    player *pl = &d->pl[playerid];
    int len = 0;
    if (location == LOC_MZONE || location == LOC_SZONE) {
        int slots = location == LOC_MZONE ? 7 : 8;
        for (int i = 0; i < slots; i++) {
            card *c = location == LOC_MZONE ? pl->mz[i] : pl->sz[i];
            if (!c) { put32(buf + len, 4); len += 4; continue; }
            len += put_record(buf + len, c, query_flag, !(c->pos & POS_FACEDOWN));
        }
        return len;
    }
    pile *p = pile_of(d, playerid, location);
    if (!p) return 0;
    for (int i = 0; i < p->n; i++) {
        int pub = location == LOC_GRAVE || location == LOC_REMOVED;
        len += put_record(buf + len, p->v[i], query_flag, pub);
    }
    return len;
}

API void start_duel(intptr_t h, uint32_t options)
{
    (void)options;
    duel *d = (duel *)h;
    if (!d) return;
    /* deal both opening hands now; the DRAW messages come out of the first process */
    for (int p = 0; p < 2; p++) {
        pile *deck = &d->pl[p].deck;
        for (int k = 0; k < d->pl[p].start_count && deck->n > 0; k++) {
            card *c = deck->v[deck->n - 1];
            detach(d, c);
            c->reason = REASON_RULE;
            attach(d, c, p, LOC_HAND, 0, POS_FU_ATK);
        }
    }
    d->tp = 0;
    d->turn = 0;
    d->state = S_DEAL;
}

API uint32_t process(intptr_t h)
{
    duel *d = (duel *)h;
    if (!d) return 0;
    d->len = 0;
    if (d->ended) return 0;
    if (d->prompt != P_NONE) {
        int ok = d->resp_set && answer(d);
        d->resp_set = 0;
        if (!ok) {
            /* out of range: MSG_RETRY, then the same prompt again */
            w8(d, MSG_RETRY);
            for (int i = 0; i < d->nsaved; i++) w8(d, d->saved[i]);
            return (uint32_t)d->len;
        }
    }
    run(d);
    if (d->prompt != P_NONE) {
        d->nsaved = d->len - d->prompt_off;
        if (d->nsaved > SAVECAP) d->nsaved = SAVECAP;
        memcpy(d->saved, d->out + d->prompt_off, (size_t)d->nsaved);
    }
    return (uint32_t)d->len;
}

API int32_t get_message(intptr_t h, uint8_t *buf)
{
    duel *d = (duel *)h;
    if (!d) return 0;
    if (buf && d->len > 0) memcpy(buf, d->out, (size_t)d->len);
    return d->len;
}

API void set_responseb(intptr_t h, const uint8_t *buf)
{
    duel *d = (duel *)h;
    if (!d) return;
    memset(d->resp, 0, sizeof d->resp);
    if (buf) memcpy(d->resp, buf, sizeof d->resp);
    d->resp_set = 1;
}

API void end_duel(intptr_t h)
{
    duel *d = (duel *)h;
    if (!d) return;
    for (int i = 0; i < d->all.n; i++) free(d->all.v[i]);
    free(d->all.v);
    for (int p = 0; p < 2; p++) {
        player *pl = &d->pl[p];
        free(pl->deck.v); free(pl->hand.v); free(pl->grave.v); free(pl->removed.v); free(pl->extra.v);
    }
    free(d->scripts);
    free(d);
}

API const char *ygol_engine_version(void) { return ENGINE_VERSION; }

/* No network server in the stand-in: it fails at once. */
API int32_t start_server(const char *args)
{
    (void)args;
    return -1;
}

API void stop_server(void) {}
