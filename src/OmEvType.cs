/*
 * Names three change kinds, numbered 0 to 2 in the order declared.
 */
namespace QStatProcessor
{
    internal enum OmEvType
    {
        Insert,
        Update,
        Delete
    }
}
