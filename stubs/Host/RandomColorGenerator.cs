// Stand-in for the host application's colour generator (not the real host): a random colour seeded by a
// text, so that the same text (a group's name) gets the same colour on every load.
namespace Finkit.ManicTime.Shared.Helpers;

public static class RandomColorGenerator
{
    public static int GetRandomColor(string seed)
    {
        var hash = 17;
        foreach (var c in seed)
        {
            hash = hash * 31 + c;
        }
        var random = new Random(hash);
        return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
    }
}
