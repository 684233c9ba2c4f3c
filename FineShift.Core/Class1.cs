/*
 * Declares an empty public class in the core namespace, with no members.
 */
namespace FineShift.Core
{
    public class Class1
    {
    }
}
