/*
 * Checks the token coin rules without a game world: the request gate that holds one pending
 * pickup, the host's verdict from a set of facts, and whether an answer pays.
 */
using System;
using MelvoDex.TokenCoins;
using Xunit;

namespace MelvoDex.Tests
{
    public class TokenCoinRulesTests
    {
        [Fact]
        public void GateDebouncesHoldsOneRequestAndFreesItAfterTheTimeout()
        {
            var gate = new TokenCoinRequestGate();
            // Key 7 starts at time 1 and is debounced at 1.1, and key 8 finds the gate busy at 2.
            // A completion with the wrong request number is not pending. By 4.5, with the first
            // request never completed, key 8 starts.
            Assert.Equal(TokenCoinBegin.Started, gate.TryBegin(7, "save", 1f, out uint first));
            Assert.Equal(TokenCoinBegin.Debounced, gate.TryBegin(7, "save", 1.1f, out _));
            Assert.Equal(TokenCoinBegin.Busy, gate.TryBegin(8, "save", 2f, out _));
            Assert.Equal(TokenCoinAnswerMatch.NotPending, gate.Complete(7, first + 1, "save"));
            Assert.Equal(TokenCoinBegin.Started, gate.TryBegin(8, "save", 4.5f, out uint second));
            // Completing with a save name other than the one begun with reports SaveChanged.
            Assert.Equal(TokenCoinAnswerMatch.SaveChanged, gate.Complete(8, second, "other"));
        }

        [Fact]
        public void HostJudgesFactsAndOnlyAMatchingAcceptedAnswerPays()
        {
            // A distance of 9.1 against a grab distance of 3 is out of reach, and NaN counts as
            // out of reach too. At 2 the coin is accepted, until it is marked claimed.
            var facts = new TokenCoinFacts { CoinFound = true, SenderFound = true, SenderAlive = true, SenderControlled = true, Distance = 9.1f, GrabDistance = 3f };
            Assert.Equal(TokenCoinVerdict.OutOfReach, TokenCoinRules.Judge(facts));
            facts.Distance = float.NaN;
            Assert.Equal(TokenCoinVerdict.OutOfReach, TokenCoinRules.Judge(facts));
            facts.Distance = 2f;
            Assert.Equal(TokenCoinVerdict.Accepted, TokenCoinRules.Judge(facts));
            facts.Claimed = true;
            Assert.Equal(TokenCoinVerdict.AlreadyTaken, TokenCoinRules.Judge(facts));

            // An accepted silver answer carries 3 tokens and pays only while the request is still
            // pending. An answer for an unknown coin id does not pay.
            TokenCoinAnswer answer = TokenCoinRules.HostAnswer(TokenCoinVerdict.Accepted, TokenCoinRules.SilverId, Guid.NewGuid());
            Assert.Equal(3, answer.Tokens);
            Assert.True(TokenCoinRules.Pays(true, TokenCoinAnswerMatch.Pending, answer));
            Assert.False(TokenCoinRules.Pays(true, TokenCoinAnswerMatch.SaveChanged, answer));
            Assert.False(TokenCoinRules.Pays(true, TokenCoinAnswerMatch.Pending, TokenCoinRules.HostAnswer(TokenCoinVerdict.Accepted, "token_coin_iron", Guid.NewGuid())));
        }
    }
}
