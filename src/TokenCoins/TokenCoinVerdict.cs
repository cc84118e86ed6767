/*
 * The values the coin pickup exchange passes between client and host: the facts the host gathers
 * about a pickup, its verdict, how a client's request started and how an answer matched it.
 */
namespace MelvoDex.TokenCoins;

/// <summary>The host's finding on a pickup, in the order Judge tests them.</summary>
internal enum TokenCoinVerdict { Accepted, CoinMissing, SenderUnknown, SenderNotPlaying, AlreadyTaken, OutOfReach }

/// <summary>How a reply relates to the client's one pending request.</summary>
internal enum TokenCoinAnswerMatch { Pending, NotPending, SaveChanged }

/// <summary>Whether TryBegin started a request or why it did not.</summary>
internal enum TokenCoinBegin { Started, Debounced, Busy }

/// <summary>What the host sees of a coin and of the player asking for it.</summary>
internal struct TokenCoinFacts
{
	internal bool CoinFound;
	internal bool SenderFound;
	internal bool SenderAlive;
	internal bool SenderControlled;
	internal bool Held;
	internal bool Claimed;
	internal float Distance;
	internal float GrabDistance;
}
