/*
 * Holds executed and pending database script names, sorted once when the object is constructed.
 */
using System.Linq;

namespace Velvobex.Portable.Models
{
    public class DatabaseScripts
    {
        public string[] ExecutedScripts { get; }

        public string[] ScriptsToExecute { get; }

        public DatabaseScripts(string[] executedScripts, string[] scriptsToExecute)
        {
            // Executed names are sorted descending and pending names ascending: {"b","a","c"}
            // gives c,b,a and a,b,c respectively.
            ExecutedScripts = executedScripts.OrderByDescending(s => s).ToArray();
            ScriptsToExecute = scriptsToExecute.OrderBy(s => s).ToArray();
        }
    }
}
