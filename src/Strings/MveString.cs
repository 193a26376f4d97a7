/*
 * Wraps a string; in-ports of this type take file arguments.
 */
namespace Jaldefen.Mve.Strings
{
    public class MveString
    {
        public MveString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
