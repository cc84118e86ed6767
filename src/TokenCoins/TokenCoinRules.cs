/*
 * Holds the three denominations and the pure rules applied on each side of a pickup. The host
 * turns gathered facts into a verdict with Judge. It then turns that verdict into an award with
 * HostAnswer, taking the token count from its own table. The client pays only when Pays holds,
 * which ties the reply to its pending request and checks the amount and the grant id format. The
 * remaining helpers build the prompt, scan, drop-off and config texts from a denomination's name
 * and token count.
 */
using System;

namespace MelvoDex.TokenCoins;

/// <summary>
///     What each token coin grants.
/// </summary>
internal readonly struct TokenCoinDenomination
{
	internal TokenCoinDenomination(string id, string itemName, int tokens, int defaultSpawnWeight)
	{
		Id = id;
		ItemName = itemName;
		Tokens = tokens;
		DefaultSpawnWeight = defaultSpawnWeight;
	}

	internal string Id { get; }
	internal string ItemName { get; }
	internal int Tokens { get; }
	internal int DefaultSpawnWeight { get; }
}

/// <summary>The host's reply to a coin pickup question.</summary>
internal readonly struct TokenCoinAnswer
{
	internal TokenCoinAnswer(TokenCoinVerdict verdict, int tokens, string grantId)
	{
		Verdict = verdict;
		Tokens = tokens;
		// A null grant id is stored as empty, which IsGrantId rejects.
		GrantId = grantId ?? string.Empty;
	}

	internal TokenCoinVerdict Verdict { get; }
	internal int Tokens { get; }
	internal string GrantId { get; }
}

internal static class TokenCoinRules
{
	internal const string BronzeId = "token_coin_bronze";
	internal const string SilverId = "token_coin_silver";
	internal const string GoldId = "token_coin_gold";

	internal const int DefaultBronzeSpawnWeight = 12;
	internal const int DefaultSilverSpawnWeight = 6;
	internal const int DefaultGoldSpawnWeight = 2;

	/// <summary>
	/// Position in this array matters. The registry binds weights and TokenCoinSound stores clips
	/// by index, and PlayAt falls back to entry 0.
	/// </summary>
	internal static readonly TokenCoinDenomination[] Denominations =
	{
		new(BronzeId, "Bronze Token", 1, DefaultBronzeSpawnWeight),
		new(SilverId, "Silver Token", 3, DefaultSilverSpawnWeight),
		new(GoldId, "Gold Token", 5, DefaultGoldSpawnWeight)
	};

	internal static bool TryGet(string id, out TokenCoinDenomination denomination)
	{
		// The match is ordinal and case-sensitive. A null or unknown id finds nothing and returns
		// false with a default denomination.
		for (var i = 0; i < Denominations.Length; i++)
			if (string.Equals(Denominations[i].Id, id, StringComparison.Ordinal))
			{
				denomination = Denominations[i];
				return true;
			}

		denomination = default;
		return false;
	}

	internal static bool IsCoinAmount(int tokens)
	{
		// Only 1, 3 and 5 pass; an answer of 2 or 0 tokens is refused.
		for (var i = 0; i < Denominations.Length; i++)
			if (Denominations[i].Tokens == tokens)
				return true;
		return false;
	}

	/// <summary>
	///     The order of these verdicts is fixed: an item that is not a coin can never be reported as
	///     one, and a stranger can never learn that its target was already taken.
	/// </summary>
	internal static TokenCoinVerdict Judge(TokenCoinFacts facts)
	{
		if (!facts.CoinFound) return TokenCoinVerdict.CoinMissing;
		if (!facts.SenderFound) return TokenCoinVerdict.SenderUnknown;
		if (!facts.SenderAlive || !facts.SenderControlled) return TokenCoinVerdict.SenderNotPlaying;
		if (facts.Held || facts.Claimed) return TokenCoinVerdict.AlreadyTaken;
		// The negated form also rejects a NaN distance, because NaN <= x is false. With a grab
		// distance of 5, a coin 9 units away passes and one 9.1 away is OutOfReach.
		if (!(facts.Distance <= ReachLimit(facts.GrabDistance))) return TokenCoinVerdict.OutOfReach;
		return TokenCoinVerdict.Accepted;
	}

	/// <summary>
	///     The longest distance accepted: the grab distance, at least 5, plus 4 of slack.
	/// </summary>
	internal static float ReachLimit(float grabDistance)
	{
		// With a grab distance of 3 the limit is 5 + 4 = 9; with 7 it is 11; with NaN or infinity
		// it is 9.
		var baseReach = float.IsNaN(grabDistance) || float.IsInfinity(grabDistance) ? VanillaGrabDistance : Math.Max(grabDistance, VanillaGrabDistance);
		return baseReach + ReachSlackMeters;
	}

	/// <summary>
	///     The single-item pick to keep: a pick that is a coin becomes -1 (no pick); any other index stays.
	/// </summary>
	internal static int SingleItemDayIndex(int pickedIndex, bool pickedIsCoin)
	{
		// Index 4 on a coin becomes -1, index 4 on other scrap stays 4, and -1 stays -1 whatever
		// pickedIsCoin says.
		return pickedIndex == -1 || !pickedIsCoin ? pickedIndex : -1;
	}

	/// <summary>
	///     The host's decision, read off its own registry and never the id it was asked about. An id
	///     the host does not register answers CoinMissing with no award.
	/// </summary>
	internal static TokenCoinAnswer HostAnswer(TokenCoinVerdict verdict, string hostDenominationId, Guid grant)
	{
		// A rejected verdict carries 0 tokens and an empty grant id, so Pays refuses it on the
		// client.
		if (verdict != TokenCoinVerdict.Accepted) return new TokenCoinAnswer(verdict, 0, string.Empty);
		if (!TryGet(hostDenominationId, out var denomination))
			return new TokenCoinAnswer(TokenCoinVerdict.CoinMissing, 0, string.Empty);
		// An accepted silver coin, for example, answers 3 tokens plus a grant id built from the
		// given Guid.
		return new TokenCoinAnswer(TokenCoinVerdict.Accepted, denomination.Tokens, GrantId(grant));
	}

	/// <summary>
	///     Whether the reply to a coin request pays out: it must come from the server, match the
	///     pending request, be accepted, carry a coin amount and a well-formed grant id.
	/// </summary>
	internal static bool Pays(bool fromServer, TokenCoinAnswerMatch match, TokenCoinAnswer answer)
	{
		// A reply matched as SaveChanged or NotPending pays nothing, and neither does an accepted
		// answer carrying 4 tokens.
		return fromServer && match == TokenCoinAnswerMatch.Pending &&
		       answer.Verdict == TokenCoinVerdict.Accepted &&
		       IsCoinAmount(answer.Tokens) && IsGrantId(answer.GrantId);
	}

	internal static string GrantId(Guid grant)
	{
		// Format "N" gives 32 hex digits without hyphens, so every grant id is the prefix plus
		// exactly 32 characters.
		return GrantIdPrefix + grant.ToString("N");
	}

	internal static bool IsGrantId(string grantId)
	{
		// The length test rejects wrong sizes before the prefix check and the Guid parse. Parsing
		// with "N" refuses hyphens and braces.
		return grantId != null && grantId.Length == GrantIdPrefix.Length + 32 &&
		       grantId.StartsWith(GrantIdPrefix, StringComparison.Ordinal) &&
		       Guid.TryParseExact(grantId.Substring(GrantIdPrefix.Length), "N", out _);
	}

	/// <summary>The floor and the slack of ReachLimit.</summary>
	internal const float VanillaGrabDistance = 5f;
	internal const float ReachSlackMeters = 4f;
	internal const float DebounceSeconds = 0.2f;
	internal const float PendingTimeoutSeconds = 3f;
	internal const string GrantIdPrefix = "melvodex.token_coin:";

	internal static string Prompt(TokenCoinDenomination denomination)
	{
		return "Collect " + denomination.ItemName + " (" + TokenCount(denomination.Tokens) + ")";
	}

	internal static string ScanSubText(TokenCoinDenomination denomination)
	{
		return "Worth " + TokenCount(denomination.Tokens);
	}

	internal static string DropOffItemName(int tokens)
	{
		return tokens == 1 ? "1 Token" : $"{tokens} Tokens";
	}

	internal static string DropOffHeader(int tokens)
	{
		return "Gained " + DropOffItemName(tokens);
	}

	internal static int DropOffNumber(int tokens)
	{
		return tokens;
	}

	/// <summary>
	/// The item name is part of the key, so renaming a denomination moves its spawn weight to a new
	/// config entry.
	/// </summary>
	internal static string SpawnWeightKey(TokenCoinDenomination denomination)
	{
		return denomination.ItemName + " Spawn Weight";
	}

	private static string TokenCount(int tokens)
	{
		return tokens == 1 ? "1 token" : $"{tokens} tokens";
	}
}
