/*
 * Plays one trivia round. A rank-0 viewer cannot start it and gets no reply; a moderator can, and
 * a second game is refused while it runs. A lowercase answer inside a longer line wins, the payout
 * lands in vault.json under the lower-cased name, and the next start hits the cooldown.
 */
using System.Collections.Generic;
using System.IO;
using Loadout.Products;
using Newtonsoft.Json;
using Xunit;
using static Loadout.Tests.RecordingCph;

namespace Loadout.Tests
{
    public class ArcadeTests
    {
        [Fact]
        public void TriviaRoundPaysTheWinnerIntoTheVault()
        {
            Arcade.ApplyConfig(new ArcadeConfig { enabled = true, payout = 250, trivia = new List<TriviaQ> { new TriviaQ { question = "Red planet?", answer = "Mars" } } });
            var cph = new RecordingCph();
            Arcade.OnChat(cph, Msg("viv", "!trivia"));
            Assert.Empty(cph.Calls);
            Arcade.OnChat(cph, Msg("modjo", "!trivia", 3));
            // Every message here comes from twitch, yet the start is seen on kick, so it reaches
            // more than the asker's platform.
            Assert.True(cph.Has("kick: 🧠 Trivia: Red planet? — first correct answer wins 250!"));
            Arcade.OnChat(cph, Msg("modjo", "!scramble", 3));
            Assert.True(cph.Has("twitch: A game is already running!"));

            Arcade.OnChat(cph, Msg("Wyn", "it's mars!"));
            Assert.True(cph.Has("trovo: 🎉 @Wyn wins 250 points! (answer: Mars)"));
            var vault = JsonConvert.DeserializeObject<VaultData>(File.ReadAllText(Paths.File("vault.json")));
            Assert.Equal(250, vault.points["wyn"].amount);

            Arcade.OnChat(cph, Msg("modjo", "!trivia", 3));
            Assert.True(cph.Has("twitch: Games are on cooldown."));
        }
    }
}
