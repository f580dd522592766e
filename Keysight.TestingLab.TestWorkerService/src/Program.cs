/*
 * Hands the worker type and command-line arguments to the runner that hosts it.
 */
using Keysight.TestingLab.API;

namespace Keysight.TestingLab.TestWorkerService.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            WorkerServiceRunner.Run(typeof(HPPTestWorkerService), args);
        }
    }
}
