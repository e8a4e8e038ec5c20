/*
 * Declares an empty public class with no fields or methods.
 */
namespace Assinador
{
    public class Assinador
    {
    }
}
