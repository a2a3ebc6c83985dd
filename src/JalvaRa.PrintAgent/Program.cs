using System.Text.Json;

namespace JalvaRa.PrintAgent;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["--paired-worker"]:
                return await PairedPrintEntryPoint.RunAsync();
            case ["--configure-paired"]:
#if WINDOWS
                if (OperatingSystem.IsWindows())
                {
                    PairedPrintConfigurationForm.RunOnSta(() =>
                    {
                        Application.EnableVisualStyles();
                        Application.Run(new PairedPrintConfigurationForm());
                    });
                    return 0;
                }
#endif
                Console.WriteLine("PAIRED_PRINT_WINDOWS_REQUIRED");
                return 3;
            case ["--self-test"]:
                try
                {
                    Console.WriteLine(JsonSerializer.Serialize(await PairedPrintTransportSelfTest.RunAsync()));
                    return 0;
                }
                catch (Exception error)
                {
                    Console.WriteLine(error.Message);
                    return 1;
                }
            default:
                Console.WriteLine("usage: JalvaRa.PrintAgent --paired-worker | --configure-paired | --self-test");
                return 2;
        }
    }
}
