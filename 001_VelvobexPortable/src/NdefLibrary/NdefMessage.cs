using System.Collections.Generic;

namespace Velvobex.Portable.NdefLibrary
{
    /// <summary>
    /// The records written to or read from one tag.
    /// </summary>
    public class NdefMessage : List<NdefRecord>
    {
    }
}
