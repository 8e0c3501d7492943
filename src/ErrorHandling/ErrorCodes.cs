/*
 * Loads numeric error codes, each with a name and a description, from a resource embedded in the
 * assembly. This happens once, when ErrorCodes is first used, and lookups are answered from that
 * in-memory dictionary. Resolve throws for an unknown code, while ResolveToErrorText returns a
 * placeholder message instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Support.TeMotion.ErrorHandling {

    public class Error
    {
        public int Code { get; }
        public string Name { get; }
        public string Text { get; }

        public Error(int code, string name, string text)
        {
            Code = code;
            Name = name;
            Text = text;
        }
    }

    public static class ErrorCodes
    {
        /// <summary>
        /// Built by the static initializer, so a code that int.Parse rejects or a repeated code in
        /// the resource throws there, and every later use of ErrorCodes then fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<int, Error> _store = InitializeErrorStore();

        public static Error Resolve(int errorCode)
        {
            if (_store.TryGetValue(errorCode, out var error))
                return error;
            throw new ArgumentException($"unknown error code {errorCode}", nameof(errorCode));
        }
        public static string ResolveToErrorText(byte errorCode)
        {
            return _store.ContainsKey(errorCode) ? Resolve(errorCode).Text : $"unknown error code {errorCode}";
        }

        private static Dictionary<int, Error> InitializeErrorStore()
        {
            // Each line must read code, name and text separated by a semicolon plus a space; lines
            // that don't match are skipped, and Text stops before any CR or LF.
            var pattern = @"^(?<Code>[^;]+)(?:; )(?<Name>[^;]+)(?:; )(?<Text>[^\r\n]+)";
            var errorStore = new Dictionary<int, Error>();

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            using (var stream = assembly.GetManifestResourceStream("Support.TeMotion.ErrorHandling.ErrorCodes.csv"))
            using (var reader = new StreamReader(stream))
                Regex.Matches(reader.ReadToEnd(), pattern, RegexOptions.Multiline)
                .OfType<Match>()
                .Select(mt => new Error(int.Parse(mt.Groups["Code"].Value), mt.Groups["Name"].Value, mt.Groups["Text"].Value))
                .ToList()
                .ForEach(x => errorStore.Add(x.Code, x));
            return errorStore;
        }
    }
}
