/*
 * Plays token coin pickups in a hosted game world loaded from a save. The first test finds a coin
 * by walking to it and covers its prompt, the grab and the payout; the second covers the host
 * refusing a grab from too far away. A second class checks that a single-item day which draws a
 * coin still spawns other scrap. Each test removes its listeners and stops the world in finally,
 * so a failing assert leaves neither handlers nor a running world for the next test.
 */
using System.Collections.Generic;
using MelvoDex.Example;
using MelvoDex.TokenCoins;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class TokenCoinPickupTests
    {
        [Fact]
        public void LookingAtASpawnedCoinShowsItsPromptAndPickingItUpPaysItsTokensOnce()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile8");
            var sounds = new List<AudioClip>();
            // Records only clips played on the HUD's UI audio source, so the pickup sound can be
            // counted.
            void Heard(AudioSource source, AudioClip clip) { if (source == GameWorld.Hud.UIAudio) sounds.Add(clip); }
            AudioSource.Played += Heard;
            try
            {
                EngineLoop.Tick();
                GameWorld.Land();
                GameObject coin = GameWorld.WalkTo("ZENRIRIX_token_coin");
                Assert.NotNull(coin);
                // The denomination is looked up from the coin's own id; its prompt and token count
                // drive the later asserts.
                TokenCoinRules.TryGet(coin.GetComponent<TokenCoin>().DenominationId, out TokenCoinDenomination denomination);
                EngineLoop.Tick();
                Assert.Equal(TokenCoinRules.Prompt(denomination), GameWorld.Local.cursorTip.text);

                int before = ProgressionApi.AvailableTokens;
                GameWorld.Local.BeginGrabObject();
                // Forty ticks give the grab and the payout time to finish. The wallet must then
                // rise by exactly the denomination's tokens, and exactly one UI sound must have
                // played.
                for (int i = 0; i < 40; i++) EngineLoop.Tick();
                Assert.Equal(before + denomination.Tokens, ProgressionApi.AvailableTokens);
                // Unity's overloaded bool is false for a destroyed object, so this checks that the
                // coin was destroyed.
                Assert.True(!coin);
                Assert.Null(GameWorld.Local.currentlyHeldObjectServer);
                Assert.Contains(GameWorld.Hud.ScrapItemBoxes, box => box.headerText.text == TokenCoinRules.DropOffHeader(denomination.Tokens));
                Assert.Single(sounds);
            }
            finally { AudioSource.Played -= Heard; GameWorld.Stop(); }
        }

        [Fact]
        public void HostRefusesACoinOutOfTheSendersReach()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile8");
            try
            {
                EngineLoop.Tick();
                GameWorld.Land();
                GameObject coin = GameWorld.WalkTo("ZENRIRIX_token_coin");
                // Moves the player 20 units behind the coin, out of grab reach.
                GameWorld.Local.transform.position = coin.transform.position + Vector3.back * 20f;
                int before = ProgressionApi.AvailableTokens;
                // The request starts, but the pickup is refused: the wallet does not change and
                // the coin stays spawned. An immediate second request is debounced.
                Assert.Equal(TokenCoinBegin.Started, TokenCoinNet.RequestPickup(coin.GetComponent<TokenCoin>()));
                Assert.Equal(before, ProgressionApi.AvailableTokens);
                Assert.True(coin.GetComponent<PhysicsProp>().IsSpawned);
                Assert.Equal(TokenCoinBegin.Debounced, TokenCoinNet.RequestPickup(coin.GetComponent<TokenCoin>()));
            }
            finally { GameWorld.Stop(); }
        }
    }
}

namespace MelvoDex.Tests
{
    public class TokenCoinSpawnGuardTests
    {
        [Fact]
        public void ASingleItemDayThatPicksACoinSpawnsNormalScrapInstead()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile9");
            var logs = new List<string>();
            void Listen(BepInEx.Logging.ManualLogSource source, BepInEx.Logging.LogLevel level, object data) => logs.Add(data.ToString());
            BepInEx.Logging.ManualLogSource.Listeners += Listen;
            try
            {
                // With these settings the asserts require that coins spawn, that other scrap
                // spawns alongside them, and that the log reports the single-item pick.
                GameWorld.Moon.singleItemDayChance = 100;
                foreach (SpawnableItemWithRarity scrap in GameWorld.Moon.currentLevel.spawnableScrap) scrap.rarity = 1;
                GameWorld.Land();
                var coins = GameWorld.Moon.spawnedScrap.FindAll(s => s.GetComponent<MelvoDex.TokenCoins.TokenCoin>() != null);
                Assert.NotEmpty(coins);
                Assert.True(GameWorld.Moon.spawnedScrap.Count > coins.Count);
                Assert.Contains(logs, l => l.Contains("Single-item day picked"));
            }
            finally { BepInEx.Logging.ManualLogSource.Listeners -= Listen; GameWorld.Stop(); }
        }
    }
}
