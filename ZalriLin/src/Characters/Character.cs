namespace ZalriLin.Characters
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// One character a Duel Academy student can be matched against, as read
    /// from characters/*.json. Every field has a memberwise JSON name.
    /// </summary>
    public class Character
    {
        public string id;
        public string name;
        public string show;
        public string bio;

        public string color;
        public string portrait;
        public string avatar;
        public string angled;
        /// <summary>
        /// Never null by default; scale starts at 1.
        /// </summary>
        public AngledFit angledFit = new AngledFit();
        public string art;
        public string model;
        public string facedownName;
        /// <summary>
        /// Starts empty so loops work when the JSON has no decks. Entries can be null (a JSON null)
        /// and are skipped by readers.
        /// </summary>
        public DeckRef[] decks = Array.Empty<DeckRef>();  // the decks this character plays

        /// <summary>The character's brain, for decks that have none of their own.</summary>
        public BrainConfig brain = new BrainConfig();

        /// <summary>
        /// The character's voice ids, read from "voiceId" as one name or a list.
        /// </summary>
        [JsonProperty("voiceId")]
        [JsonConverter(typeof(StringOrArrayConverter))]
        public string[] voiceIds = Array.Empty<string>();
        public Dictionary<string, string[]> lines = new Dictionary<string, string[]>();
        public Dictionary<string, string[]> voice = new Dictionary<string, string[]>();

        /// <summary>
        /// The ids voiceIds names, as integers (leading S/N letters dropped).
        /// Parsed and memoised here. An entry that isn't a number is skipped.
        /// </summary>
        [JsonIgnore]
        public int[] VoiceNumbers
        {
            get
            {
                // Parsed once. Later changes to voiceIds are not reflected.
                if (voiceNumbers != null) return voiceNumbers;
                var found = new List<int>(voiceIds.Length);
                foreach (var entry in voiceIds)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    // Every leading S or N, in any mix or case, is dropped: "S012" gives 12, " n7
                    // " gives 7, "SN5" gives 5.
                    if (int.TryParse(entry.Trim().TrimStart('S', 's', 'N', 'n'), out var number)) found.Add(number);
                }
                return voiceNumbers = found.ToArray();
            }
        }
        [JsonIgnore] int[] voiceNumbers;

        /// <summary>The directory this file was loaded from, set by the registry.</summary>
        [JsonIgnore] public string directory;

        /// <summary>The brain of one of this character's decks (its own, else the character's), or null for a deck the character doesn't play.</summary>
        public BrainConfig BrainFor(string deckPath)
        {
            // Null for a deck this character does not list.
            var deck = this.DeckFor(deckPath);
            return deck == null ? null : deck.brain ?? brain;
        }

        /// <summary>The entry for a deck file, compared with its normalised path.</summary>
        public DeckRef DeckFor(string deckPath)
        {
            // Both sides are normalised and compared case-insensitively, so "\Grp\Deck.YDK"
            // matches "grp/deck".
            var normal = NormalizeDeckPath(deckPath);
            foreach (var deck in decks)
            {
                // Null entries are skipped.
                if (deck != null && string.Equals(NormalizeDeckPath(deck.path), normal, StringComparison.OrdinalIgnoreCase)) return deck;
            }
            return null;
        }

        /// <summary>
        /// Deck references compare with this form: forward slashes, no
        /// leading slash, and no terminal <c>.ydk</c>.
        /// </summary>
        public static string NormalizeDeckPath(string path)
        {
            // Never returns null; null and empty both give an empty string.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Order matters: trim, turn backslashes into slashes, then drop every leading slash.
            path = path.Trim().Replace('\\', '/').TrimStart('/');

            // Only one trailing ".ydk" is removed, in any letter case.
            if (path.EndsWith(".ydk", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - 4);
            return path;
        }
    }

    /// <summary>
    /// Reads a character's "voiceId" - a bare name, or a list of them - keeping
    /// its order; writes one name bare and several as a list.
    /// </summary>
    public class StringOrArrayConverter : JsonConverter<string[]>
    {
        public override string[] ReadJson(JsonReader reader, Type objectType, string[] existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.String:
                    // A single name becomes a one-element array.
                    return new[] { (string)reader.Value };
                case JsonToken.StartArray:
                    // A null result becomes an empty array.
                    return JArray.Load(reader).ToObject<string[]>(serializer) ?? Array.Empty<string>();
                case JsonToken.Null:
                    // A JSON null reads as empty, so voiceIds is never null after loading.
                    return Array.Empty<string>();
                default:
                    // Numbers, objects and any other token are rejected.
                    throw new JsonSerializationException("voiceId must be a string or an array of strings, got " + reader.TokenType);
            }
        }

        public override void WriteJson(JsonWriter writer, string[] value, JsonSerializer serializer)
        {
            // Null and empty are both written as null, which reads back as an empty array.
            if (value == null || value.Length == 0) { writer.WriteNull(); return; }
            // A single name is written bare and reads back the same.
            if (value.Length == 1) { writer.WriteValue(value[0]); return; }
            writer.WriteStartArray();
            foreach (var name in value) writer.WriteValue(name);
            writer.WriteEndArray();
        }
    }

    /// <summary>One deck a character sells. The path is serialized as a bare string, or as an object with rule sets and a brain.</summary>
    [JsonConverter(typeof(DeckRefConverter))]
    public class DeckRef
    {
        public string path;

        /// <summary>This deck's own brain. Null means the character's brain applies.</summary>
        public BrainConfig brain;

        /// <summary>
        /// The rule sets the match screen may offer this deck. Empty means
        /// master only.
        /// </summary>
        public string[] rulesets = Array.Empty<string>();

        /// <summary>The rule set a deck with no list plays.</summary>
        public const string DefaultRuleset = "master";

        /// <summary>Does this deck sell under the id? Blank means master.</summary>
        public bool Plays(string rulesetId)
        {
            if (string.IsNullOrWhiteSpace(rulesetId)) rulesetId = DefaultRuleset;
            // A blank id means master. A deck with no list plays master only, in any letter case.
            if (rulesets == null || rulesets.Length == 0) return string.Equals(rulesetId.Trim(), DefaultRuleset, StringComparison.OrdinalIgnoreCase);
            foreach (var id in rulesets)
            {
                // Compared trimmed and case-insensitively; null entries never match.
                if (string.Equals(id?.Trim(), rulesetId.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    public class DeckRefConverter : JsonConverter<DeckRef>
    {
        public override DeckRef ReadJson(JsonReader reader, Type objectType, DeckRef existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.String:
                    // The bare form carries only a path, with no brain and no rulesets.
                    return new DeckRef { path = (string)reader.Value };

                case JsonToken.StartObject:
                    {
                        var value = JObject.Load(reader);
                        var brain = value["brain"];
                        var rulesets = value["rulesets"];
                        var pathToken = value["path"];
                        return new DeckRef
                        {
                            path = pathToken == null || pathToken.Type == JTokenType.Null ? null : pathToken.Value<string>(),
                            brain = brain != null && brain.Type != JTokenType.Null ? brain.ToObject<BrainConfig>(serializer) : null,
                            rulesets = rulesets != null && rulesets.Type == JTokenType.Array ? rulesets.ToObject<string[]>(serializer) ?? Array.Empty<string>() : Array.Empty<string>(),
                        };
                    }

                case JsonToken.Null:
                    // A null entry stays null in the decks array.
                    return null;

                default:
                    throw new JsonSerializationException("deck entry must be a \"group/name\" string or a {path, brain, rulesets} object, got " + reader.TokenType);
            }
        }

        public override void WriteJson(JsonWriter writer, DeckRef value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var listsRulesets = value.rulesets != null && value.rulesets.Length > 0;
            // With no brain and no rulesets the bare string form is written, the same form that
            // reads back to this value.
            if (value.brain == null && !listsRulesets)
            {
                writer.WriteValue(value.path);
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName("path");
            writer.WriteValue(value.path);
            // The brain is written even when null, which reads back as null.
            writer.WritePropertyName("brain");
            serializer.Serialize(writer, value.brain);
            // An empty list is left out and reads back as empty.
            if (listsRulesets)
            {
                writer.WritePropertyName("rulesets");
                serializer.Serialize(writer, value.rulesets);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>One character's aim within the title screen's circle.</summary>
    public class AngledFit
    {
        public float x, y;
        public float scale = 1f;
    }
}
