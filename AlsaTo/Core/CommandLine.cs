/*
 * Reads the process arguments once, caches them, and answers case-insensitive flag queries: Has
 * checks whether a flag is present, and Get returns the token that follows it.
 */
using System;
using UnityEngine;

namespace AlsaTo.Core
{
    public static class CommandLine
    {
        private static string[] s_Args;
        private static string[] Args => s_Args ??= Environment.GetCommandLineArgs();

        public static bool Has(string flag)
        {
            foreach (string a in Args)
            {
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static string Get(string flag, string fallback = null)
        {
            string[] args = Args;
            // Stops one short of the end, so a trailing flag yields the fallback; the next token
            // is returned even if it is another flag.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return fallback;
        }
    }
}
