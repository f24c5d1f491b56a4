/*
 * Registers two type-lookup callbacks with the WinRT COM wrapper support when this module loads.
 * Three notification-manager types are matched by full type name; for them, one lookup supplies a
 * single COM interface entry carrying the IDisposable ABI vtable, and the other reports the
 * runtime class name "Windows.Foundation.IClosable". Every other type gets null from both.
 */
using ABI.System;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WinRT;

namespace WinRT.BridaZo_Browser_ExtensionGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// A module initializer runs once when the module loads, before other code in it, so both
        /// lookups are in place before any object is wrapped.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]? LookupVtableEntries(global::System.Type type)
        {
            // Matching compares strings, so renaming or moving one of these classes makes it fall
            // through to null.
            var currentType = type.ToString();

            if (currentType == "DesktopNotifications.FreeDesktop.FreeDesktopNotificationManager" || currentType == "DesktopNotifications.Windows.WindowsNotificationManager" || currentType == "DesktopNotifications.Apple.AppleNotificationManager")
            {
                return [new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.IDisposableMethods.IID,
                    Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
                },
];
            }

            return null;
        }

        private static string? LookupRuntimeClassName(global::System.Type type)
        {
            var currentType = type.ToString();

            if (currentType == "DesktopNotifications.FreeDesktop.FreeDesktopNotificationManager" || currentType == "DesktopNotifications.Windows.WindowsNotificationManager" || currentType == "DesktopNotifications.Apple.AppleNotificationManager")
            {
                // Keep this name in step with the IDisposable vtable entry above, which WinRT
                // projects as IClosable.
                return "Windows.Foundation.IClosable";
            }

            return null;
        }
    }
}
