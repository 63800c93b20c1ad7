/*
 * Turns an external tool's captured output into log lines and failure exceptions, with request
 * passwords replaced by "<redacted>". GetRequestSecrets collects the non-empty passwords from a
 * ConversionRequest, and that list is what LogToolOutput, EnsureToolSucceeded and RedactSecrets
 * take as their secrets. SplitLines drops blank lines, for the logging and for the exception text
 * alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Office3Convert.Core
{
    public static class ExternalToolLogHelper
    {
        /// <summary>
        /// Every stdout line is logged before any stderr line, so the log does not keep the order
        /// in which the two streams were written.
        /// </summary>
        public static void LogToolOutput(ToolProcessResult result, Action<string> log, IReadOnlyList<string> secrets)
        {
            foreach (var line in SplitLines(result.StandardOutput))
            {
                log("tool: " + RedactSecrets(line, secrets));
            }

            foreach (var line in SplitLines(result.StandardError))
            {
                log("tool error: " + RedactSecrets(line, secrets));
            }
        }

        public static void EnsureToolSucceeded(ToolProcessResult result, string toolName, IReadOnlyList<string> secrets)
        {
            if (result.Succeeded)
            {
                return;
            }

            // Error lines come before output lines so the likely cause leads the message, and the
            // joined text is redacted once. If both streams are blank, only the exit code line
            // remains.
            var details = string.Join(Environment.NewLine, SplitLines(result.StandardError).Concat(SplitLines(result.StandardOutput)));
            throw new InvalidOperationException(toolName + " failed with exit code " + result.ExitCode + "." + Environment.NewLine + RedactSecrets(details, secrets));
        }

        public static IReadOnlyList<string> GetRequestSecrets(ConversionRequest request)
        {
            // Null and empty passwords are dropped, and duplicates are removed with ordinal
            // comparison. For example, input "abc", owner "abc" and user null give { "abc" }.
            return new[] { request.InputPassword, request.OwnerPassword, request.UserPassword }
                .Where(secret => !string.IsNullOrEmpty(secret))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// With an empty secrets list the text comes back unchanged.
        /// </summary>
        public static string RedactSecrets(string text, IReadOnlyList<string> secrets)
        {
            var result = text;
            foreach (var secret in secrets.OrderByDescending(secret => secret.Length))
            {
                // Secrets are replaced longest first, so a secret that contains another is
                // replaced whole before the shorter one's turn comes.
                result = result.Replace(secret, "<redacted>", StringComparison.Ordinal);
            }

            return result;
        }

        public static IEnumerable<string> SplitLines(string text)
        {
            // The body runs lazily, so a null text only fails once the caller starts enumerating,
            // not when SplitLines is called.
            using var reader = new System.IO.StringReader(text);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Lines holding only spaces or tabs are skipped too, not just empty ones.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                yield return line;
            }
        }
    }
}
