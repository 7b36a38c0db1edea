/*
 * Turns a provider argument into a GUID by first looking it up in a small table of provider names
 * and then trying to read the text itself as a GUID. Help prints that same table for usage text.
 */
using System;
using System.Collections.Generic;

namespace ExtractETLData
{
    internal class KnownProviders
    {
        //
        // Partial list of well known providers
        //
        private static readonly Dictionary<string, Guid> _lookup = new()
        {
            { "Microsoft-Windows-WMI-Activity",             new Guid("1418EF04-B0B4-4623-BF7E-D74AB47BBDAA") },
            { "Microsoft-Windows-Energy-Estimation-Engine", new Guid("ddcc3826-a68a-4e0d-bcfd-9c06c27c6948") },
            { "Microsoft-Windows-Kernel-Processor-Power",   new Guid("0f67e49f-fe51-4e9f-b490-6f2948cc6027") },
            { "Microsoft-Windows-Kernel-Acpi",              new Guid("c514638f-7723-485b-bcfc-96565d735d4a") }
        };

        public static Guid? GetGuid(string id)
        {
            if (id == null)
            {
                return null;
            }

            // Name lookup uses the dictionary's default comparer, so names must match the table
            // exactly, including letter case.
            if (_lookup.TryGetValue(id, out Guid guid))
            {
                return guid;
            }

            try
            {
                return new Guid(id);
            }
            catch
            {
                return null;
            }
        }

        public static string Help()
        {
            var list = $"Known providers:\n";
            foreach (var known in _lookup)
            {
                list += $"\t\t{known.Key}: {known.Value}\n";
            }
            return list;
        }
    }
}
