// Stands in for Oodle Kraken (the game's oo2core_6_win64.dll), which can't be had and which no package does:
// a plain pass-through that stores the data as it is behind a KRAK header. The game itself can't read such files.
namespace SoulsFormats;

internal static class Oodle
{
    internal static byte[] Compress(byte[] bytes) => bytes;

    internal static byte[] Decompress(byte[] bytes) => bytes;
}
