namespace ZalriLin.Services
{
    /// <summary>One bot the roster offers: who it is and the WindBot command that starts it.</summary>
    public class BotDef
    {
        public string id;
        public string characterId;
        public string displayName;
        public string windBotCommand;
        /// <summary>The deck this bot plays, where the roster lists one bot per deck (normalised path).</summary>
        public string deckPath;
        /// <summary>The command needs a DeckFile= token before it can start.</summary>
        public bool needsDeckFile;
    }
}
