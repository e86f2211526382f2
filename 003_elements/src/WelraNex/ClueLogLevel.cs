/*
 * Orders log severities one to six, ending in a no-log value.
 */
namespace WelraNex
{
    public enum ClueLogLevel
    {
        _1_VERBOSE = 1,
        _2_INFO = 2,
        _3_WARNING = 3,
        _4_ERROR = 4,
        _5_FATAL = 5,
        _6_NOLOG = 6,
    }
}
