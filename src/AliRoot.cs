/*
 * Declares an empty AliRoot class at the root of the Sellaro.Ali namespace.
 */
namespace Sellaro.Ali
{
    public class AliRoot
    {
    }
}
