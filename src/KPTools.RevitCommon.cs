using System.Reflection;
using Autodesk.Revit.DB;

namespace KPTools.RevitCommon
{
    public static class PluginVersionInfo
    {
        /// <summary>
        /// Appends the assembly's three-part version to a dialog title, for example
        /// "Удалить листы с видами v1.0.0".
        /// </summary>
        public static string FormatWindowTitle(string title, Assembly assembly)
        {
            return $"{title} v{assembly.GetName().Version.ToString(3)}";
        }
    }

    public static class ElementIdExtensions
    {
        public static long ValueToLong(this ElementId id)
        {
            return id.Value;
        }
    }
}
