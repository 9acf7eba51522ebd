using System;
using System.IO;
using Xunit;

// Die Tests teilen sich XDG_CONFIG_HOME und Updates.Adresse, darum laufen sie nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelneTro.Tests
{
    /// <summary>Leere Ordner für die Tests, damit keiner ins echte Profil schreibt.</summary>
    static class Temp
    {
        public static string Ordner()
        {
            var ordner = Path.Combine(Path.GetTempPath(), "MelneTro.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        /// <summary>Ein neues, leeres ApplicationData: Mono liest dafür XDG_CONFIG_HOME.</summary>
        public static void Profil()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ordner());
        }
    }
}
