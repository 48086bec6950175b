/*
 * Helpers for typing literal tabs: a table probe checked against the target, and the option names
 * this typing depends on.
 */
namespace TypistWin.Native;

public static class LiteralTabInput
{
    /// <summary>Brackets table detection with target checks.</summary>
    public static bool ReadTableContext(System.Func<bool> readInTable, System.Action checkTarget)
    {
        // The check runs before and after the read, so an exception from either call propagates
        // and no result is returned.
        checkTarget();
        bool inTable = readInTable();
        checkTarget();
        return inTable;
    }

    internal static readonly string[] RequiredOptions =
    {
        "TabIndentKey",
        "AutoFormatAsYouTypeApplyFirstIndents",
        "AutoFormatAsYouTypeApplyNumberedLists",
        "AutoFormatAsYouTypeApplyBulletedLists",
        "AutoFormatAsYouTypeFormatListItemBeginning",
    };
}
