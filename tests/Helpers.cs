using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainingDummy.Tests
{
    internal static class Folders
    {
        /// <summary>A new empty folder for one test.</summary>
        internal static string Fresh()
        {
            string dir = Path.Combine(Path.GetTempPath(), "td-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
