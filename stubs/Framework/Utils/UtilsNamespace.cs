// Stands in for the maker's framework: the global namespace `Utils`, which src imports but uses nothing from.
namespace Utils
{
    internal static class UtilsNamespace
    {
    }
}
