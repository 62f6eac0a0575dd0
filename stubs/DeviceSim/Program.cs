// Device stand-in entry point (see README).
namespace DeviceSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
