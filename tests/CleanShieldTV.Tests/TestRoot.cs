using System;
using System.IO;
using Xunit;

// The processor's files live under one root that the environment names, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanShieldTV.Tests
{
    /// <summary>Points the CrestronIO stand-in at a new temporary root for each test.</summary>
    public abstract class TestRoot : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("shield-test-").FullName;

        protected TestRoot() => Environment.SetEnvironmentVariable("PROCESSOR_ROOT", Root);

        public virtual void Dispose() => Directory.Delete(Root, true);
    }
}
