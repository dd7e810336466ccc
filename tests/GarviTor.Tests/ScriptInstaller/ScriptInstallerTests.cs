/*
 * Tests the installer that reads a data folder path from a JSON connect file and writes embedded
 * scripts and parameter files out of its resources. Scripts go under the data folder, and
 * parameter files go under the connect file's own folder. A progress callback receives status
 * text. A connect file without the data key, or a missing registry entry, makes the installer fail
 * and install nothing.
 */
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;
using Installer = GarviTor.ScriptInstaller.ScriptInstaller;

namespace GarviTor.Tests.ScriptInstaller
{
    public class ScriptInstallerTests
    {
        [Fact]
        public void ScriptsAndParameterFilesAreInstalledFromTheirResources()
        {
            using var folder = new TempFolder();
            var data = Directory.CreateDirectory(folder.File("data")).FullName;
            // Backslashes in the path are doubled so that the JSON string stays valid.
            var connect = folder.Write("connect/connect.json", $"{{ \"data\": \"{data.Replace("\\", "\\\\")}\" }}");
            var progress = "";
            // The variable keeps only the last progress message, which must be the copying
            // message.
            var installer = new Installer(p => progress = p) { JsonFile = connect };

            Assert.True(installer.FindFolderAndInstallFiles(out var error), error);
            var scripts = Directory.GetFiles(Path.Combine(data, "geoscripts"));
            // Eleven scripts are expected in the geoscripts subfolder of the data folder.
            Assert.Equal(11, scripts.Length);
            Assert.All(scripts, s => Assert.EndsWith(".geoscript", s));
            // Parameter files go under executables/slam-config beside the connect file, not under
            // the data folder.
            var parameters = Directory.GetFiles(folder.File("connect/executables/slam-config")).Select(Path.GetFileName).OrderBy(n => n);
            Assert.Equal(new[] { "ouster-params.yaml", "ouster-rev7-params.yaml" }, parameters);
            Assert.Equal("Copying scripts...", progress);

            var resources = new ResourceManager("GarviTor.ScriptInstaller.Properties.Resources", typeof(Installer).Assembly);
            // Resource names use underscores where the file names use dashes, and each written
            // file must match its resource byte for byte.
            Assert.Equal((byte[])resources.GetObject("SOR_pointFilter"), File.ReadAllBytes(Path.Combine(data, "geoscripts", "SOR-pointFilter.geoscript")));
            Assert.Equal((byte[])resources.GetObject("ouster_rev7_params"), File.ReadAllBytes(folder.File("connect/executables/slam-config/ouster-rev7-params.yaml")));
        }

        [Fact]
        public void AConnectFileWithoutTheDataFolderInstallsNothing()
        {
            using var folder = new TempFolder();
            var connect = folder.Write("connect.json", "{ \"other\": 1 }");
            // A null progress callback is accepted.
            var installer = new Installer(null) { JsonFile = connect };

            Assert.False(installer.FindFolderAndInstallFiles(out var error));
            Assert.StartsWith($"Exception trying to read the script folder location from file {connect} (", error);
            // Only the connect file exists afterwards, so the failure has created no folders.
            Assert.Equal(new[] { connect }, Directory.GetFileSystemEntries(folder.Path));
        }

        [Fact]
        public void WithoutTheRegistryKeyTheLocationFileIsNotFound()
        {
            var installer = new Installer(null);
            Assert.False(installer.GetScriptFolderLocationFile(out var error));
            // Either message is accepted, since the result depends on the registry of the machine
            // running the tests.
            Assert.True(error == "Script folder location file path not found in registry." || error.StartsWith("Exception trying to find the script folder location file ("), error);
            // On failure the location file path stays null.
            Assert.Null(installer.JsonFile);
        }
    }
}
