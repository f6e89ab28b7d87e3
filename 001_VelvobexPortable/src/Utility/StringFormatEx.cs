/*
 * Fills {…} placeholders in a format string. A numeric key takes the argument at that index. Any
 * other key is evaluated as script by a Jint engine taken from the snippet repository. An optional
 * part after a colon is applied as a .NET format string. Doubled braces become literal braces at
 * the end.
 */
using System;
using System.Text.RegularExpressions;

using Jint;

using Autofac;

using Velvobex.Portable.Repositories;
using Velvobex.Portable.Infrastructure;


namespace Velvobex.Portable.Utility
{
    public static class StringFormatEx
    {
        public static string Format(string format, params object[] args)
        {
            // If resolving the repository or engine throws, or the engine is not a JintEngine,
            // scriptEngine stays null. Every named placeholder then becomes an empty string.
            JintEngine scriptEngine = null;
            try
            {
                scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine() as JintEngine;
            }
            catch (Exception)
            {
                //ignore
            }

            // Matches a single-brace group with no braces inside, not preceded by "{" and not
            // followed by "}". In "{{0}}" nothing matches, and the final Replace calls turn it
            // into the literal "{0}".
            return Regex.Replace(format, @"(?<!\{)\{[^{}]*\}(?!\})", (m) =>
            {
                try
                {
                    string parsedValue = m.Groups[0].Value;
                    parsedValue = parsedValue.Substring(1, parsedValue.Length - 2);

                    // Splits only at the first colon, so "{0:N2}" yields key "0" and format "N2",
                    // while "{0:a:b}" yields format "a:b".
                    string[] parts = parsedValue.Split(new[] { ':' }, 2);
                    if (parts.Length == 0)
                        return String.Empty;

                    string key = parts[0];
                    string format_ = (parts.Length > 1 ? parts[1] : "");

                    int index = -1;
                    object obj;

                    if (int.TryParse(key, out index))
                    {
                        // An index past the end of args gives an empty string instead of an
                        // exception.
                        if ((args.Length - 1) < index)
                            return "";
                        obj = args[index];
                    }
                    else
                    {
                        //Disable methods! method could be local function definitions.

                        if (scriptEngine == null || key.Contains("(") || key.Contains(")"))
                            return "";

                        obj = scriptEngine.Run(key);
                    }

                    // The format is used only when the value is IFormattable. With a null provider
                    // it follows the current culture. A non-formattable value ignores the format
                    // and uses plain ToString.
                    if (obj is IFormattable && !String.IsNullOrWhiteSpace(format_))
                        return ((IFormattable)obj).ToString(format_, null);

                    return (obj == null ? "" : obj.ToString());
                }
                catch (Exception)
                {
                    // A failure affects only this placeholder, which becomes "ERR"; the rest of
                    // the string is still filled.
                    return "ERR";
                }
            }).Replace("{{", "{").Replace("}}", "}");
        }
    }
}
