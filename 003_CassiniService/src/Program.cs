/*
 * The entry point hands all work to Service1.RunCassini, which picks service or console mode.
 */
namespace CassiniService
{
    class Program
    {
        static void Main()
        {
            Service1.RunCassini();
        }
    }
}
