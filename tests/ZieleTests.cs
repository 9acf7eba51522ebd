/*
 * Checks that Ziele stores a target section per folder path, keeps it across Laden from the fresh
 * profile, and suggests a section from the currently existing ones.
 */
using System.Collections.Generic;
using Xunit;

namespace MelneTro.Tests
{
    public class ZieleTests
    {
        [Fact]
        public void DasZielWirdGemerktUndVorgeschlagen()
        {
            Temp.Profil();
            var abschnitte = new Dictionary<string, string>
            {
                { "Schuljahr 2025 › Mathe › Brüche", "1" },
                { "Schuljahr 2026 › Mathe › Brüche", "2" },
                { "Schuljahr 2026 › Deutsch", "3" },
            };
            // The two Merken calls are made on different instances, the second one loaded from the
            // profile, so both entries must survive saving and loading.
            new Ziele().Merken("/kurse/deutsch", "Schuljahr 2026 › Deutsch");
            // This 2024 section is missing from abschnitte, which the Mathe case below relies on.
            Ziele.Laden().Merken("/kurse/mathe", "Schuljahr 2024 › Mathe › Brüche");

            var ziele = Ziele.Laden();
            Assert.Equal("Schuljahr 2026 › Deutsch", ziele.Vorschlag("/kurse/deutsch", abschnitte));
            // A subfolder of a remembered path gets the same suggestion.
            Assert.Equal("Schuljahr 2026 › Deutsch", ziele.Vorschlag("/kurse/deutsch/woche 1", abschnitte));
            // Den gemerkten Abschnitt gibt es nicht mehr: der größte gleichen Namens.
            Assert.Equal("Schuljahr 2026 › Mathe › Brüche", ziele.Vorschlag("/kurse/mathe", abschnitte));
            // A path with no remembered target yields an empty string.
            Assert.Equal("", ziele.Vorschlag("/kurse/bio", abschnitte));
        }
    }
}
