/*
 * Reads PEM text stored as embedded resources in the executing assembly. Each resource is found by
 * the end of its manifest name, so the assembly's namespace prefix need not be known, and two
 * wrappers supply the suffixes for the phases and vendor public keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Kea
{
    internal static class EmbeddedKeyLoader
    {
        /// Finds the first embedded resource whose full name ENDS WITH resourceNameSuffix.
        public static string ReadBySuffix(string resourceNameSuffix)
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();

            // The match ignores case; if several names end with the suffix, the first in manifest
            // order wins.
            var full = names.FirstOrDefault(n => n.EndsWith(resourceNameSuffix, StringComparison.OrdinalIgnoreCase));

            if (full == null)
            {
                // The exception lists every resource name, so a misnamed suffix shows what is
                // actually embedded.
                var all = string.Join("\n  - ", names);
                throw new InvalidOperationException(
                    $"Embedded resource not found by suffix: '{resourceNameSuffix}'. Available:\n  - {all}");
            }

            using (var stream = asm.GetManifestResourceStream(full))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static string ReadPhasesPem()
        {
            return ReadBySuffix("keys.phases-ec256-public.pem");
        }

        public static string ReadPlatformsPem()
        {
            return ReadBySuffix("keys.vendor-ec256-public.pem");
        }
    }
}
