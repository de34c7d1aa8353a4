/*
 * Holds a nullable ReadOnly flag, false by default.
 */
using JetBrains.Annotations;

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
