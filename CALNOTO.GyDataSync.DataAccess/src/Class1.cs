/*
 * Declares an empty public class with no members in this namespace.
 */
namespace CALNOTO.GyDataSync.DataAccess
{
    public class Class1
    {
    }
}
