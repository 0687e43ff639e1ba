/*
 * Starts the SimpleIO program as a child process under dotnet, in a fresh temp folder, with
 * UCI_DEVICES naming a devices file written there. Run returns the program's standard output once
 * it exits with code 0. Measured finds one measurement line in that output and scales it to base
 * units. One test lists two USB scopes and two serial ports and follows every step, checking the
 * waveform file left in the folder; the other lists nothing and checks that the program stops
 * after the failed open.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace uci.Tests
{
    /// <summary>
    /// Runs SimpleIO as its user does, in a temp folder, on the uci.dll stand-in with its own
    /// devices file.
    /// </summary>
    [Collection("driver")]
    public class SimpleIOTests
    {
        static string Run(string devices, string dir)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "devices.txt"), devices);
            // The path is quoted so a base directory with spaces still reaches dotnet as one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SimpleIO.dll") + "\"");
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // UTF-8 decoding keeps the Chinese text intact for the Contains checks.
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["UCI_DEVICES"] = Path.Combine(dir, "devices.txt");
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, since a child that fills the
                // pipe would otherwise block and never exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        static double Measured(string output, string param)
        {
            // A line such as "Freq:IsExist=True,IsValid=True, Value=2, Unit(Type=5,Scale=1)" gives
            // 2 × 1000 = 2000; records not marked existing and valid do not match.
            Match m = Regex.Match(output, "^" + param + @":IsExist=True,IsValid=True, Value=([^,]+), Unit\(Type=\d+,Scale=(-?\d+)\)", RegexOptions.Multiline);
            Assert.True(m.Success, output);
            // Invariant culture keeps the parse independent of the test machine's decimal
            // separator.
            return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * Math.Pow(1000, int.Parse(m.Groups[2].Value));
        }

        [Fact]
        public void RunsAllSteps()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string output = Run("USB 0x5537 0x4348 DSO-T SN-A 2000:1.5:0.5 500:0.2:0\n" +
                                "USB 0x1234 0x5345 DSO-U SN-B 1000:1:0\n" +
                                "COM 4 USB Serial # comment\nCOM 9 Bluetooth Link\n", dir);
            Assert.Contains("查询到的满足条件的USB设备数量:2", output);
            Assert.Contains("[C:DSO][D:DSO-T][T:USB][PID:0x5537][VID:0x4348][I:0]", output);
            Assert.Contains("[C:DSO][D:DSO-U][T:USB][PID:0x1234][VID:0x5345][I:0]", output);
            // The trailing newline checks that the "# comment" on the first COM line is not
            // printed.
            Assert.Contains("0 - COM4 : USB Serial\n", output);
            Assert.Contains("1 - COM9 : Bluetooth Link", output);
            Assert.Contains("[打开设备]成功！", output);
            Assert.Contains("[写参数]成功！", output);
            Assert.Contains("[读参数测量]成功！", output);
            // These ranges expect the first DSO listed, whose entry starts with 2000, to be the
            // one that was opened and measured.
            Assert.InRange(Measured(output, "Freq"), 1990, 2010);
            Assert.InRange(Measured(output, "PkPk"), 2.99, 3.01);
            Assert.Contains("[读波形文件]成功！", output);
            Assert.Equal(1001, File.ReadAllLines(Path.Combine(dir, "waveform.csv")).Length);
        }

        [Fact]
        public void StopsWhenNoInstrumentOpens()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string output = Run("# nothing attached\n", dir);
            Assert.Contains("未查询到任何串口设备", output);
            Assert.Contains("[打开设备]失败，错误码：-1060，错误信息：找不到设备", output);
            Assert.DoesNotContain("写参数", output);
            // No waveform file is written once the open fails.
            Assert.False(File.Exists(Path.Combine(dir, "waveform.csv")));
        }
    }
}
