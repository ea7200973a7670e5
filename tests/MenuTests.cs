/*
 * Checks that every command except Configuration stays disabled until a settings file exists, that
 * a disabled command does nothing, and that writing settings enables all entries. An empty
 * selection yields no entries.
 */
using System.Collections.Generic;
using System.IO;
using Elravo.Api;
using Elravo.VoiceOverHelper.Example;
using Xunit;

namespace Elravo.VoiceOverHelper.Tests
{
    public class MenuTests
    {
        [Fact]
        public void OnlyConfigurationIsEnabledUntilTheSettingsFileExists()
        {
            using (var project = new TestProject(false))
            {
                // The menu prints one entry per line, with each command indented by two spaces.
                Assert.Equal(new[] { "Voice-over Helper", "  Create/Update VO-files (disabled)", "  Configuration", "  Update VO -files from external folder (disabled)", "  Copy all VO-files to external folder (disabled)" },
                    project.Run().TrimEnd().Split('\n'));

                Assert.Contains("\"Create/Update VO-files\" is disabled", project.Run("Create/Update VO-files"));
                // The disabled command creates no Assets folder.
                Assert.False(Directory.Exists(Path.Combine(project.Folder, "Assets")));

                // A no-op edit writes the default test settings, which is enough to enable the
                // menu.
                project.EditSettings(aSettings => { });
                Assert.DoesNotContain("disabled", project.Run());

                var plugin = Program.LoadPlugin(new ApiSession(project.Folder));
                // With no selected objects, no entries are offered.
                Assert.Empty(plugin.GetMenuEntries(new List<ObjectProxy>()));
            }
        }
    }
}
