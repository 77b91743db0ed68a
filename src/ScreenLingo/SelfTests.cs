namespace ScreenLingo;

static class SelfTests
{
    public static int Run(string[] args) { Console.WriteLine("0 passed, 0 failed"); return 0; }
    public static int Benchmark(string[] args) => 0;
}
