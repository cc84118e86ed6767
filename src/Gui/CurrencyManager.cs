/*
 * Spends and reports the player's progression tokens through ProgressionApi, behind one shared
 * instance.
 */
namespace MelvoDex.Gui;

//  Boundary seam: upgrade UI and upgrade domain code ask for player tokens without knowing where the
//  progression tokens are stored.
internal sealed class CurrencyManager
{
    internal static readonly CurrencyManager Instance = new();

    public int CurrencyAmount => ProgressionApi.AvailableTokens;

    public bool TrySpend( int amount )
    {
        // A zero or negative amount reports success and leaves the balance untouched.
        if ( amount <= 0 )
            return true;
        // When the balance is short, nothing is deducted and the caller gets false.
        if ( ProgressionApi.AvailableTokens < amount )
            return false;

        ProgressionApi.AddTokens( -amount );
        return true;
    }
}
