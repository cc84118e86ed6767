/*
 * The small value kinds the player menu's views and rules pass around: colour roles, node states
 * and badges, the node-look input, rank-form and tile-grid keys, the upgrade sub-tabs, card tones,
 * plates and pictures, the input device and footer page, the inspector's purchase state, node kind
 * and layout, and the menu's sound events.
 */
namespace MelvoDex.Gui
{
    /// <summary>A palette colour a look asks for.</summary>
    public enum LookRole { Body, Accent, Gold, Locked, Warning, BgInput, RowText }

    /// <summary>Where a skill-tree node stands for the local player.</summary>
    public enum SkillTreeNodeState { CanBuy, CannotAfford, NeedsUpgrade, RankGate, Both, Part, Owned }

    public enum SkillTreeSmallBadge { None, Price, Lock, Check }

    /// <summary>What a node's look is worked out from.</summary>
    internal struct SkillTreeNodeLookInput
    {
        internal int Wallet;
        internal int Row;
        internal bool Large;
        internal bool GridTile;
        internal int OwnedRanks;
        internal int MaxRanks;
        internal int NextRankPrice;
        internal bool RankGated;
        internal bool RequirementMissing;
    }

    internal enum UpgradeRankFormKind { Single, Number, Mixed }

    internal enum TileGridKey { Up, Down, Left, Right }

    /// <summary>The upgrades tab's sub-tabs, in display order with Owned last.</summary>
    internal enum UpgradesSubTab { Enforcer, Ghost, Technician, Foreman, Owned }

    internal enum PlayerMenuCardTone { Gold, Sale, Warning }

    internal enum PlayerMenuCardPlate { ForSale, Owned, Equipped }

    /// <summary>
    /// The card faces name a shown image Icon and an absent one Missing; the card binder names
    /// them Picture and NoIconLabel. Pending waits for a suit picture.
    /// </summary>
    internal enum PlayerMenuCardPicture { Pending, Icon, Missing, Picture = Icon, NoIconLabel = Missing }

    /// <summary>
    /// Pointer input is Mouse to the focus code and MouseKeyboard to the footer hints: one value.
    /// Keys and the keybinds' gamepad buttons are Keyboard.
    /// </summary>
    internal enum PlayerMenuInputDevice { Mouse, Keyboard, MouseKeyboard = Mouse }

    internal enum PlayerMenuFooterPage { Landing, EmployeeFile, Suits, Cosmetics, Emotes, Perks, Upgrades }

    internal enum InspectorPurchaseState { Buy, Shortfall, Locked, Owned, WaitingForHost }

    internal enum InspectorNodeKind { None, Suit, Cosmetic, ClassTree, Catalog }

    internal enum InspectorLayoutMode { EmployeeFile, ExpandPreview, UpgradeSplit }

    internal enum MenuSound { Move, Click, Close, Buy, Refused }
}
