/*
 * Names three fetch modes with explicit values zero through two.
 */
namespace elements
{
    public enum FetchDataType
    {
        fresh = 0,
        cached = 1,
        direct = 2,
    }
}
