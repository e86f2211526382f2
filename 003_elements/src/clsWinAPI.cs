using System;

namespace elements
{
    /// <summary>
    /// Windows API values the portal uses. Only the language ids (LCIDs) of the pinboard language
    /// switch are needed.
    /// </summary>
    public class clsWinAPI
    {
        public enum LANGID
        {
            deDE = 1031,
            frFR = 1036
        }
    }
}
