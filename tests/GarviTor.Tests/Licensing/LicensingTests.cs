/*
 * Checks that licensing refuses the Locate tool when no licence runtime is installed, both through
 * the feature-licence handler and through the licensed console base class. It also checks that the
 * console base class parses numeric parameters. Each test asserts exact error text, so any change
 * to a licensing message must be matched here. The tests expect the licence runtimes to be absent
 * from the test machine.
 */
using GarviTor.Licensing.Utilities;
using GarviTor.Utilities.ConsoleApps;
using GarviTor.ZEB.ZEBLocate;
using GarviTor.ZEB.ZEBLocate.Common;
using Xunit;

namespace GarviTor.Tests.Licensing
{
    public class LicensingTests
    {
        [Fact]
        public void ZebLocateIsRefusedWithoutACodeMeterLicence()
        {
            var handler = new WibuFeatureLicenceHandler(new LocateToolInfo(), "");

            // With no runtime present the check fails, and the error names the product, the
            // feature being asked for and the reason for the refusal.
            Assert.False(handler.IsLicenceValid(out var error));
            Assert.StartsWith("ZEB Locate is not licensed.", error);
            Assert.Contains("ProgramFunction_Locate_Main", error);
            Assert.Contains("CodeMeter runtime is not available", error);
            // The overload with an extra message output gives the same error text and leaves the
            // message empty when the licence is refused.
            Assert.False(handler.IsLicenceValid(out var error2, out var message));
            Assert.Equal(error, error2);
            Assert.Equal("", message);
        }

        /// <summary>A console tool as the programs build one.</summary>
        private class LocateConsole : LicensedConsole
        {
            /// <summary>
            /// Passes the Locate feature's name, description, version, server type, anchor type and
            /// host-ID flag to the base class unchanged.
            /// </summary>
            public LocateConsole() : base("Locate", ZEBLocateApplicationInfo.LicenceFeatureName, ZEBLocateApplicationInfo.LicenceFeatureDescription,
                ZEBLocateApplicationInfo.LicenceFeatureVersion, ZEBLocateApplicationInfo.ServerType, ZEBLocateApplicationInfo.AnchorType,
                ZEBLocateApplicationInfo.CanCreateHostID) { }

            /// <summary>
            /// These public wrappers expose protected helpers of the base class to the tests; the
            /// quoted second argument names the parameter in any error text.
            /// </summary>
            public bool Check(string folder, out string error) => CheckLicensing(folder, out error);
            public bool Double(string text, out double value) => TryToGetDouble(text, "scale", out value);
            public bool UInt(string text, out uint value) => TryToGetUInt(text, "count", out value);
            public bool Byte(string text, out byte value) => TryToGetByte(text, "class", out value);
        }

        [Fact]
        public void ConsoleToolsAreRefusedWithoutAFlexNetLicence()
        {
            using var folder = new TempFolder();
            var console = new LocateConsole();

            // An existing but empty folder fails because the client runtime is missing, while a
            // folder that doesn't exist fails with its own message that quotes the path.
            Assert.False(console.Check(folder.Path, out var error));
            Assert.StartsWith("No licence for ZEB Locate: the FlexNet licensing client is not available", error);
            Assert.False(console.Check(folder.File("missing"), out error));
            Assert.Equal($"No licence for ZEB Locate: the licence folder '{folder.File("missing")}' does not exist.", error);
        }

        [Fact]
        public void ConsoleParametersAreParsed()
        {
            var console = new LocateConsole();
            // The parse fails on "two" because it is not a number, on "-1" because it is below
            // zero for an unsigned value, and on "256" because it is one above the byte maximum of
            // 255.
            Assert.True(console.Double("2.5", out var scale));
            Assert.Equal(2.5, scale);
            Assert.False(console.Double("two", out _));
            Assert.True(console.UInt("7", out var count));
            Assert.Equal(7u, count);
            Assert.False(console.UInt("-1", out _));
            Assert.False(console.Byte("256", out _));
        }
    }
}
