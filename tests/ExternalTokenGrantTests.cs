/*
 * Uses a hosted save to check the external token grant. Granting the same milestone request to
 * connected players twice adds its 5 tokens only once, and a zero-amount request is refused. A
 * client session has no company provider registered and cannot grant.
 */
using MelvoDex.Example;
using UnityEngine;
using Xunit;

namespace MelvoDex.Tests
{
    public class ExternalTokenGrantTests
    {
        [Fact]
        public void HostGrantsConnectedPlayersOncePerMilestoneAndAClientCannotGrant()
        {
            Host.Load();
            GameWorld.Start(saveFile: "LCSaveFile4");
            try
            {
                Assert.True(ExternalTokenGrantApi.IsCompanyProviderRegistered);
                int before = ProgressionApi.AvailableTokens;
                var quota = new ExternalTokenGrantRequest(5, "quota", "quota_3", "met");
                Assert.True(ExternalTokenGrantApi.TryGrantConnectedPlayers(quota));
                // The repeat call still returns true, but AvailableTokens grows by 5 only once, so
                // a repeated milestone is accepted without paying again.
                Assert.True(ExternalTokenGrantApi.TryGrantConnectedPlayers(quota));
                Assert.Equal(before + 5, ProgressionApi.AvailableTokens);
                Assert.False(ExternalTokenGrantApi.TryGrantConnectedPlayers(new ExternalTokenGrantRequest(0, "quota", null, null)));

                // Restarting as client 2 changes the side the API runs on, and both the provider
                // check and the grant must now fail.
                GameWorld.Start(host: false, clientId: 2);
                Assert.False(ExternalTokenGrantApi.IsCompanyProviderRegistered);
                Assert.False(ExternalTokenGrantApi.TryGrantConnectedPlayers(quota));
            }
            finally { GameWorld.Stop(); }
        }
    }
}
