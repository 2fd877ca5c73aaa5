/*
 * Stand-in for the KPTools service's plug-in access (licence) check, which can't be had here.
 * It always refuses: no key, setting or date lets it pass.
 */
using System.Reflection;

namespace KPTools.Abstractions
{
    public static class KPToolsRuntime
    {
        public static bool TryRequirePluginAccess(Assembly assembly, string pluginId, out object access, out string message)
        {
            access = default;
            message = $"Не удалось подтвердить доступ к плагину \"{pluginId}\".";
            return false;
        }
    }
}
