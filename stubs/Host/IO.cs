// Stand-in for the host application's IO helper (not the real host): runs a file action again while
// the file is busy.
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers;

public static class IOHelper
{
    public static void PerformIOActionWithRetry(Action action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(100);
            }
        }
    }
}
