using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MobileBroadbandFix.Tests;

/// <summary>
/// Runs the built program as its users run it, under Mono in Xvfb, with the SetupAPI stand-in
/// from stubs/ on a device list that each test writes; reads the stand-in's report of each state
/// change and the device list afterwards.
/// </summary>
public class ProgramTests
{
    const string Usb = "36fc9e60-c465-11cf-8056-444553540000";
    const string Bluetooth = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
    const string Net = "4d36e972-e325-11ce-bfc1-08002be10318";
    const string Id8008 = @"USB\VID_8087&PID_8008&REV_0004";
    const string Id8000 = @"USB\VID_8087&PID_8000&REV_0002";

    /// <summary>tests/bin/CONFIGURATION/net10.0/ lies four folders below the project's root.</summary>
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    static readonly string Root = Path.GetFullPath(Path.Combine(Output.FullName, "../../../.."));
    static readonly string Program = Path.Combine(Root, "src/bin", Output.Parent!.Name, "net48/MobileBroadbandFix.exe");

    static string Device(string classGuid, string status, int problem, string id) =>
        $"{classGuid} {status} {problem} {id} {id.Substring(0, id.LastIndexOf('&'))}";

    record Result(string[] Changes, string[] Devices, TimeSpan Time);

    static Result Run(params string[] devices)
    {
        string list = Path.GetTempFileName();
        File.WriteAllLines(list, devices);
        var start = new ProcessStartInfo("xvfb-run", new[] { "-a", "mono", Program }) { RedirectStandardError = true };
        start.Environment["SETUPAPI_DEVICES"] = list;
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/setupapi");
        var clock = Stopwatch.StartNew();
        using var process = Process.Start(start)!;
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        const string report = "setupapi stand-in: ";
        var changes = errors.Split('\n').Where(l => l.StartsWith(report)).Select(l => l.Substring(report.Length)).ToArray();
        var result = new Result(changes, File.ReadAllLines(list), clock.Elapsed);
        File.Delete(list);
        Assert.True(process.ExitCode == 0, errors);
        return result;
    }

    /// <summary>An absent device with the same IDs, listed first, is passed over.</summary>
    [Fact]
    public void Job1_Disabled8008DeviceIsDisabledThenEnabled5SecondsLater()
    {
        var run = Run("# class GUID, status, problem, hardware IDs",
            Device(Net, "0x8", 0, @"PCI\VEN_8086&DEV_095A"),
            "absent " + Device(Usb, "0x0", 0, Id8008),
            Device(Usb, "0x400", 22, Id8008),
            Device(Usb, "0x8", 0, Id8000));

        Assert.Equal(new[] { "disable " + Id8008, "enable " + Id8008 }, run.Changes);
        Assert.Equal(Device(Usb, "0x8", 0, Id8008), run.Devices[3]);
        Assert.Equal(Device(Usb, "0x8", 0, Id8000), run.Devices[4]);
        Assert.True(run.Time >= TimeSpan.FromSeconds(5), run.Time.ToString());
    }

    /// <summary>A USB-class device with no hardware IDs, listed first, is passed over.</summary>
    [Fact]
    public void Job2_NotStarted8000DeviceIsDisabledThenEnabled()
    {
        var run = Run($"{Usb} 0x8 0", Device(Usb, "0x8", 0, Id8008),
            Device(Bluetooth, "0x8", 0, @"USB\VID_8087&PID_0A2B"), Device(Usb, "0x0", 0, Id8000));

        Assert.Equal(new[] { "disable " + Id8000, "enable " + Id8000 }, run.Changes);
        Assert.Equal(Device(Usb, "0x8", 0, Id8008), run.Devices[1]);
        Assert.Equal(Device(Usb, "0x8", 0, Id8000), run.Devices[3]);
    }

    /// <summary>
    /// A problem other than "disabled" outranks DN_STARTED, and so does a private problem: both
    /// get the cycle, which leaves the device started with no problem.
    /// </summary>
    [Theory]
    [InlineData("0x408", 10)]
    [InlineData("0x8008", 0)]
    public void StateLadder_ProblemOrPrivateProblemOnAStartedDeviceIsCycled(string status, int problem)
    {
        var run = Run(Device(Usb, status, problem, Id8008));

        Assert.Equal(new[] { "disable " + Id8008, "enable " + Id8008 }, run.Changes);
        Assert.Equal(Device(Usb, "0x8", 0, Id8008), run.Devices[0]);
    }

    [Fact]
    public void NoMatchingUsbClassDevice_ExitsWithNothingChanged()
    {
        string[] devices =
        {
            Device(Bluetooth, "0x400", 22, Id8008),
            Device(Net, "0x400", 22, Id8000),
            Device(Usb, "0x400", 22, @"USB\VID_8087&PID_0A2B&REV_0001"),
        };

        var run = Run(devices);

        Assert.Empty(run.Changes);
        Assert.Equal(devices, run.Devices);
    }

    [Fact]
    public void The8008DeviceIsHandledBeforeThe8000Device()
    {
        var run = Run(Device(Usb, "0x400", 22, Id8000), Device(Usb, "0x400", 22, Id8008));

        Assert.Equal(new[] { "disable " + Id8008, "enable " + Id8008, "disable " + Id8000, "enable " + Id8000 }, run.Changes);
        Assert.All(run.Devices, line => Assert.Contains(" 0x8 0 ", line));
    }
}
