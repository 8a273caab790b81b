using System;
using System.Linq;

namespace VallaVo.Manager;

/// <summary>
/// --self-test in a public release build: the battery and its fixtures are not shipped,
/// so this only says so and exits 3.
/// </summary>
public static class SelfTest
{
    // "Not available" (3) is not a pass - distinct from green and from 1/2.
    public static int Run()
    {
        // Prints to the console only and runs nothing, so the result is always exit code 3.
        Console.WriteLine();
        Console.WriteLine("TalbeRen - self-test");
        Console.WriteLine("========================================");
        Console.WriteLine("This is a public release build. The self-test battery and its fixtures");
        Console.WriteLine("are not part of it; they run from a source build of the Manager.");
        Console.WriteLine("Nothing was tested. Exit code 3 = not available in this build.");
        Console.WriteLine();
        return 3;
    }
}
