// Stands in for the DevExpress skin library (DevExpress.Utils), which no registry serves here.
// QuarevelEssentialsSkin only names this namespace in a using line; this placeholder lets the namespace exist.
namespace DevExpress.Utils
{
    internal static class UtilsPlaceholder { }
}
