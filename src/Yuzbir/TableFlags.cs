/*
 * Holds the table options as static state shared across the process; Init unpacks bits 1, 2 and 4
 * into the three switches.
 */
namespace Yuzbir
{
    public class TableFlags
    {
        public static bool Coupled { get; set; }
        public static bool Assisted { get; set; }
        public static bool Multiplied { get; set; }

        public static void Init(int flags)
        {
            Coupled = (flags & 1) != 0;
            Assisted = (flags & 2) != 0;
            Multiplied = (flags & 4) != 0;
        }
    }
}
