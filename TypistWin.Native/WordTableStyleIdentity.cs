/*
 * Holds a local name, a numeric type and a built-in flag, which the record compares by value.
 */
namespace TypistWin.Native;

internal sealed record WordTableStyleIdentity(string NameLocal, int Type, bool BuiltIn);
