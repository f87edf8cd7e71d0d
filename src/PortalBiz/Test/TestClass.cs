/*
 * Declares an empty internal class with no members or behavior.
 */
namespace PortalBiz.Test
{
    class TestClass
    {
    }
}
