namespace JalsaNex
{
    // What the player chooses for the dedicated server.
    public sealed class ServerSettings
    {
        public const int MaxNameLength = 40;

        /// <summary>
        /// Used until the player gives a name; an empty name is saved as this too.
        /// </summary>
        public string Name = "IGI 2 server";
        public string Password = "";
        public int Port = Game.DefaultServerPort;
        public int MaxPlayers = 16;
        public bool Public = true;
    }
}
