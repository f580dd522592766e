// Stand-in for the lab framework's resource manager: it reserves and frees the lab's resources and
// starts a worker service as a local process. The real framework is a server that commands other machines.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Keysight.TestingLab.API.Pipeline;
using Keysight.TestingLab.Common.Contexts;
using Keysight.TestingLab.Common.Entities;

namespace Keysight.TestingLab.API.Services
{
    public class StartWSResponse
    {
        public WSRunResult RunResult { get; set; }
    }

    public class ResourceManagerService
    {
        private readonly List<Resource> resources;
        private readonly HashSet<string> checkedOut = new HashSet<string>();

        public ResourceManagerService(List<Resource> resources)
        {
            this.resources = resources;
        }

        public List<Resource> GetResources() => resources;

        /// <summary>Reserves the first candidate that is not checked out; Acquired is false when none is free.</summary>
        public Task<CheckoutResponse> CheckoutAnyAsync(IEnumerable<Resource> candidates)
        {
            var free = candidates.FirstOrDefault(r => !checkedOut.Contains(r.Uuid));
            if (free != null)
                checkedOut.Add(free.Uuid);
            return Task.FromResult(new CheckoutResponse { Acquired = free != null, ResourceUuid = free?.Uuid });
        }

        public void Checkin(Resource resource) => checkedOut.Remove(resource.Uuid);

        /// <summary>
        /// Writes the task to a file, runs the worker service's program on it with dotnet, waits for
        /// it, and answers with the result that the worker wrote.
        /// </summary>
        public async Task<StartWSResponse> StartWSAsync(AMRMStartWSContext startContext, TestingLabPipelineContext stepContext)
        {
            string taskFile = Path.GetTempFileName();
            string resultFile = taskFile + ".result.json";
            File.WriteAllText(taskFile, JsonSerializer.Serialize(startContext));
            try
            {
                var startInfo = new ProcessStartInfo("dotnet") { ArgumentList = { startContext.WorkerService.Program, taskFile, resultFile } };
                using (var worker = Process.Start(startInfo))
                    await worker.WaitForExitAsync();
                return new StartWSResponse { RunResult = JsonSerializer.Deserialize<WSRunResult>(File.ReadAllText(resultFile)) };
            }
            finally
            {
                File.Delete(taskFile);
                File.Delete(resultFile);
            }
        }
    }
}
