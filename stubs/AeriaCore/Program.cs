// Stand-in for the application that the setup installs: AeriaCore.exe of the payload, with the
// files beside it in payload/. It only says which folder it runs in, so a run can see that the
// setup started it.
internal static class Program
{
    private static void Main()
    {
        System.Console.WriteLine("AeriaCore is running in " + System.Environment.CurrentDirectory);
    }
}
