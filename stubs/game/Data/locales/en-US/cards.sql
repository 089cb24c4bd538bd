-- Stand-in game data for the BotArena project (stubs/game): made-up cards for tests and local runs.
-- Not cards of any real game. Build the database beside this file with:
--   python3 -c "import sqlite3; c=sqlite3.connect('cards.cdb'); c.executescript(open('cards.sql').read()); c.commit()"
-- type bits: Monster 0x1, Spell 0x2, Trap 0x4, Normal 0x10, Effect 0x20, Continuous 0x20000, Flip 0x200000.
-- race bits: Warrior 0x1, SpellCaster 0x2, Fairy 0x4, Fiend 0x8, Zombie 0x10, Machine 0x20, Aqua 0x40, Pyro 0x80,
--   Rock 0x100, WindBeast 0x200, Plant 0x400, Insect 0x800, Thunder 0x1000, Dragon 0x2000, Beast 0x4000.
-- attribute bits: Earth 0x1, Water 0x2, Fire 0x4, Wind 0x8, Light 0x10, Dark 0x20.
-- Values below are decimal: type 17 = monster|normal, 33 = monster|effect, 2097185 = monster|effect|flip,
--   2 = normal spell, 131074 = continuous spell, 4 = normal trap, 131076 = continuous trap.

DROP TABLE IF EXISTS datas;
DROP TABLE IF EXISTS texts;

CREATE TABLE datas (
  id integer PRIMARY KEY, ot integer NOT NULL DEFAULT 0, alias integer NOT NULL DEFAULT 0,
  setcode integer NOT NULL DEFAULT 0, type integer NOT NULL DEFAULT 0, atk integer NOT NULL DEFAULT 0,
  def integer NOT NULL DEFAULT 0, level integer NOT NULL DEFAULT 0, race integer NOT NULL DEFAULT 0,
  attribute integer NOT NULL DEFAULT 0, category integer NOT NULL DEFAULT 0
);

CREATE TABLE texts (
  id integer PRIMARY KEY, name text NOT NULL DEFAULT '', desc text NOT NULL DEFAULT '',
  str1 text NOT NULL DEFAULT '', str2 text NOT NULL DEFAULT '', str3 text NOT NULL DEFAULT '',
  str4 text NOT NULL DEFAULT '', str5 text NOT NULL DEFAULT '', str6 text NOT NULL DEFAULT '',
  str7 text NOT NULL DEFAULT '', str8 text NOT NULL DEFAULT '', str9 text NOT NULL DEFAULT '',
  str10 text NOT NULL DEFAULT '', str11 text NOT NULL DEFAULT '', str12 text NOT NULL DEFAULT '',
  str13 text NOT NULL DEFAULT '', str14 text NOT NULL DEFAULT '', str15 text NOT NULL DEFAULT '',
  str16 text NOT NULL DEFAULT ''
);

-- datas: id, ot, alias, setcode, type, atk, def, level, race, attribute, category

-- normal monsters, levels 1-8
INSERT INTO datas VALUES (90010001, 3, 0, 0, 17,  300,  500, 1,   256,  1, 0);  -- Rock, Earth
INSERT INTO datas VALUES (90010002, 3, 0, 0, 17,  800,  400, 2,   512,  8, 0);  -- WindBeast, Wind
INSERT INTO datas VALUES (90010003, 3, 0, 0, 17,  700,  900, 2,    64,  2, 0);  -- Aqua, Water
INSERT INTO datas VALUES (90010004, 3, 0, 0, 17, 1200, 1000, 3,     1,  1, 0);  -- Warrior, Earth
INSERT INTO datas VALUES (90010005, 3, 0, 0, 17, 1300,  600, 3,     8,  4, 0);  -- Fiend, Fire
INSERT INTO datas VALUES (90010006, 3, 0, 0, 17, 1100, 1100, 3,    32, 16, 0);  -- Machine, Light
INSERT INTO datas VALUES (90010007, 3, 0, 0, 17, 1000, 1400, 3,  1024,  1, 0);  -- Plant, Earth
INSERT INTO datas VALUES (90010008, 3, 0, 0, 17, 1500, 1200, 4,    16, 32, 0);  -- Zombie, Dark
INSERT INTO datas VALUES (90010009, 3, 0, 0, 17, 1400, 1800, 4,     1,  1, 0);  -- Warrior, Earth
INSERT INTO datas VALUES (90010010, 3, 0, 0, 17, 1800, 1000, 4, 16384,  1, 0);  -- Beast, Earth
INSERT INTO datas VALUES (90010011, 3, 0, 0, 17, 1700, 1300, 4,     2,  8, 0);  -- SpellCaster, Wind
INSERT INTO datas VALUES (90010012, 3, 0, 0, 17, 1550,  900, 4,  2048, 16, 0);  -- Insect, Light
INSERT INTO datas VALUES (90010013, 3, 0, 0, 17, 1900,  800, 4, 16384,  4, 0);  -- Beast, Fire
INSERT INTO datas VALUES (90010014, 3, 0, 0, 17, 2100, 1600, 5,     4, 16, 0);  -- Fairy, Light
INSERT INTO datas VALUES (90010015, 3, 0, 0, 17, 2400, 2000, 6,    32,  1, 0);  -- Machine, Earth
INSERT INTO datas VALUES (90010016, 3, 0, 0, 17, 2300, 1500, 6,  4096,  8, 0);  -- Thunder, Wind
INSERT INTO datas VALUES (90010017, 3, 0, 0, 17, 2600, 2100, 7,    64,  2, 0);  -- Aqua, Water
INSERT INTO datas VALUES (90010018, 3, 0, 0, 17, 3000, 2500, 8,  8192, 32, 0);  -- Dragon, Dark
INSERT INTO datas VALUES (90010019, 3, 0, 0, 17, 2000, 1900, 5,   128,  4, 0);  -- Pyro, Fire
INSERT INTO datas VALUES (90010020, 3, 0, 0, 17, 1200, 2000, 4,   256,  1, 0);  -- Rock, Earth

-- effect monsters (the engine stand-in runs no card scripts: the texts say what they would do)
INSERT INTO datas VALUES (90010021, 3, 0, 0, 33, 1600, 1200, 4,     1,  1, 0);  -- Warrior, Earth
INSERT INTO datas VALUES (90010022, 3, 0, 0, 33, 1700,  800, 4, 16384,  4, 0);  -- Beast, Fire
INSERT INTO datas VALUES (90010023, 3, 0, 0, 33, 1000, 1500, 3,     2,  2, 0);  -- SpellCaster, Water

-- flip monsters
INSERT INTO datas VALUES (90010024, 3, 0, 0, 2097185,  800, 1300, 3, 16384,  1, 0);  -- Beast, Earth
INSERT INTO datas VALUES (90010025, 3, 0, 0, 2097185,  500, 1200, 2,  1024, 32, 0);  -- Plant, Dark
INSERT INTO datas VALUES (90010026, 3, 0, 0, 2097185,  900, 1900, 4,    64,  2, 0);  -- Aqua, Water

-- spells
INSERT INTO datas VALUES (90010027, 3, 0, 0,      2, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010028, 3, 0, 0,      2, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010029, 3, 0, 0,      2, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010030, 3, 0, 0, 131074, 0, 0, 0, 0, 0, 0);  -- continuous
INSERT INTO datas VALUES (90010031, 3, 0, 0,      2, 0, 0, 0, 0, 0, 0);  -- normal

-- traps
INSERT INTO datas VALUES (90010032, 3, 0, 0,      4, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010033, 3, 0, 0,      4, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010034, 3, 0, 0, 131076, 0, 0, 0, 0, 0, 0);  -- continuous
INSERT INTO datas VALUES (90010035, 3, 0, 0,      4, 0, 0, 0, 0, 0, 0);  -- normal
INSERT INTO datas VALUES (90010036, 3, 0, 0, 131076, 0, 0, 0, 0, 0, 0);  -- continuous

-- texts: id, name, desc (str1..str16 stay empty)
INSERT INTO texts (id, name, desc) VALUES (90010001, 'Rillpebble Sprite', 'A tiny spirit that rolls along riverbeds, humming to the stones.');
INSERT INTO texts (id, name, desc) VALUES (90010002, 'Copperwing Finch', 'Its metallic feathers ring like small bells when it takes to the air.');
INSERT INTO texts (id, name, desc) VALUES (90010003, 'Lanternfish Scout', 'It lights the way for travellers lost beneath the waves.');
INSERT INTO texts (id, name, desc) VALUES (90010004, 'Patchcloak Knight', 'A wandering knight with a patched cloak and an unbroken oath.');
INSERT INTO texts (id, name, desc) VALUES (90010005, 'Hearthsoot Imp', 'A mischievous imp that hides in hearths and steals warm bread.');
INSERT INTO texts (id, name, desc) VALUES (90010006, 'Tinkerbolt Drone', 'A clockwork helper that never stops whirring, even when asked nicely.');
INSERT INTO texts (id, name, desc) VALUES (90010007, 'Thornvine Creeper', 'A slow vine that wraps old walls in a coat of thorns.');
INSERT INTO texts (id, name, desc) VALUES (90010008, 'Reedfog Lurker', 'A pale shape seen only in the fog over the reed beds.');
INSERT INTO texts (id, name, desc) VALUES (90010009, 'Riverstone Guard', 'A sentry posted at the ford, as patient as the stones he stands on.');
INSERT INTO texts (id, name, desc) VALUES (90010010, 'Dune Strider Beast', 'A long-legged beast that crosses the sand sea in a single night.');
INSERT INTO texts (id, name, desc) VALUES (90010011, 'Stormcall Adept', 'A young mage who whistles up the wind and cannot quite whistle it down.');
INSERT INTO texts (id, name, desc) VALUES (90010012, 'Dimlight Moth', 'Its wings scatter a soft light that lulls the watchful to sleep.');
INSERT INTO texts (id, name, desc) VALUES (90010013, 'Coalpaw Hound', 'A hound with smouldering paws, loyal to whoever feeds it coal.');
INSERT INTO texts (id, name, desc) VALUES (90010014, 'Veilwing Seraph', 'A guardian of the high clouds, wrapped in six veils of dawn.');
INSERT INTO texts (id, name, desc) VALUES (90010015, 'Rivetwall Colossus', 'A walking fortress of rivets and steam, built to hold a mountain pass.');
INSERT INTO texts (id, name, desc) VALUES (90010016, 'Thunderhead Roc', 'A giant bird whose wingbeats roll across the sky like distant storms.');
INSERT INTO texts (id, name, desc) VALUES (90010017, 'Trenchcoil Leviathan', 'An ancient serpent of the deep trench that sailors only whisper of.');
INSERT INTO texts (id, name, desc) VALUES (90010018, 'Glasslava Wyrm', 'A dragon of black glass that sleeps inside the cooling lava fields.');
INSERT INTO texts (id, name, desc) VALUES (90010019, 'Ashskin Salamander', 'A great lizard that bathes in bonfires and sheds its skin as ash.');
INSERT INTO texts (id, name, desc) VALUES (90010020, 'Roadblock Golem', 'A heap of stones given shape; it would rather block a road than walk it.');
INSERT INTO texts (id, name, desc) VALUES (90010021, 'Sentinel of the Hollow Gate', 'When this card is Normal Summoned: You can destroy 1 Spell or Trap Card your opponent controls.');
INSERT INTO texts (id, name, desc) VALUES (90010022, 'Quillback Marauder', 'If this card destroys an opponent''s monster by battle: Inflict 300 damage to your opponent.');
INSERT INTO texts (id, name, desc) VALUES (90010023, 'Mirrorpond Oracle', 'Once per turn: You can look at the top card of your Deck, then place it on the top or the bottom of your Deck.');
INSERT INTO texts (id, name, desc) VALUES (90010024, 'Burrowing Mole-Sage', 'FLIP: Destroy 1 monster your opponent controls.');
INSERT INTO texts (id, name, desc) VALUES (90010025, 'Lurking Bellshroom', 'FLIP: Draw 1 card.');
INSERT INTO texts (id, name, desc) VALUES (90010026, 'Shellbound Hermit', 'FLIP: Return 1 card your opponent controls to the hand.');
INSERT INTO texts (id, name, desc) VALUES (90010027, 'Tidewrack Fortune', 'Draw 2 cards.');
INSERT INTO texts (id, name, desc) VALUES (90010028, 'Splinterbolt Strike', 'Destroy 1 monster your opponent controls.');
INSERT INTO texts (id, name, desc) VALUES (90010029, 'Cindergale Sweep', 'Destroy all Spell and Trap Cards your opponent controls.');
INSERT INTO texts (id, name, desc) VALUES (90010030, 'Banner of the Vanguard', 'All Warrior monsters you control gain 300 ATK.');
INSERT INTO texts (id, name, desc) VALUES (90010031, 'Hearthlight Blessing', 'Gain 1000 Life Points.');
INSERT INTO texts (id, name, desc) VALUES (90010032, 'Tanglefoot Pit', 'When an opponent''s monster declares an attack: Destroy the attacking monster.');
INSERT INTO texts (id, name, desc) VALUES (90010033, 'Counterweave', 'When your opponent activates a Spell or Trap Card: Negate the activation, and if you do, destroy that card.');
INSERT INTO texts (id, name, desc) VALUES (90010034, 'Thicket Rampart', 'Once per turn, when an opponent''s monster declares an attack: You can negate the attack.');
INSERT INTO texts (id, name, desc) VALUES (90010035, 'Backdraft Flare', 'When your opponent Normal Summons a monster: Inflict 800 damage to your opponent.');
INSERT INTO texts (id, name, desc) VALUES (90010036, 'Warding Lantern', 'Monsters your opponent controls cannot attack during the turn they are Normal Summoned.');
