/*
 * Loads the Oodle library from the program folder into a handle and frees it; a failed load gives
 * zero, which freeing skips.
 */
using System.Runtime.InteropServices;

namespace Gideon;

public static class AssetUnpacker
{
    public static void GrabOodle(out IntPtr hOodle)
    {
        NativeLibrary.TryLoad($@"{AppContext.BaseDirectory}/oo2core_6_win64.dll", out hOodle);
    }

    public static void KillOodle(IntPtr hOodle)
    {
        if (hOodle != IntPtr.Zero)
        {
            NativeLibrary.Free(hOodle);
        }
    }
}
