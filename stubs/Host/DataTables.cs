// Stand-in for the host application's table of hidden values (not the real host). The table is not in the
// repository and nothing is decoded: every id answers the type's default, 0.
namespace Finkit.ManicTime.Client.Main.Logic;

public static class DataTables
{
    public static int GetInt(int id) => 0;
}
