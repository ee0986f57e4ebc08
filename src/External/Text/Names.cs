/*
 * Holds one shared string constant, referenced by name instead of repeating its literal.
 */
namespace MelbeBex.Common.External.Text
{
    public static class Names
    {
        public const string GenericOBD = "Generic OBD";
    }
}
