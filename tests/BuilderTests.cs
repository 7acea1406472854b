using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Writes the stand-in disc once for all tests into a temporary folder and removes it at the end.
/// </summary>
public sealed class StandInDisc : IDisposable
{
    /// <summary>
    /// Created when the field is initialised, before the constructor writes the disc into Folder
    /// beneath it; Dispose then deletes it recursively, along with every folder made by NewFolder.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("builder-tests").FullName;

    public string Folder => Path.Combine(Root, "disc");

    public StandInDisc() => StandIn.Write(Folder);

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// Runs Builder.exe under mono as its users do and reads its exit code, standard error and output.
/// </summary>
public class BuilderTests : IClassFixture<StandInDisc>
{
    private readonly StandInDisc disc;

    public BuilderTests(StandInDisc disc) => this.disc = disc;

    private string Cue => Path.Combine(disc.Folder, "Disc.cue");

    private string Track(int n) => Path.Combine(disc.Folder, $"Disc (Track {n:00}).bin");

    private string NewFolder() => Directory.CreateDirectory(Path.Combine(disc.Root, Guid.NewGuid().ToString("N"))).FullName;

    private static Process Start(params string[] args)
    {
        // Only standard error is redirected; standard output is not captured.
        var s = new ProcessStartInfo("mono") { RedirectStandardError = true };
        s.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Builder.exe"));
        foreach (var a in args) s.ArgumentList.Add(a);
        return Process.Start(s);
    }

    private static (int Code, string Error) Run(params string[] args)
    {
        using var p = Start(args);
        // Standard error is read to the end before WaitForExit, so a full pipe cannot block the
        // child while the test waits for it.
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, error);
    }

    private static string Xdotool(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true });
        Assert.True(p.WaitForExit(30000), "xdotool " + string.Join(" ", args));
        return p.StandardOutput.ReadToEnd();
    }

    [DllImport("libc")]
    private static extern int link(string existing, string path);

    /// <summary>
    /// A new folder whose BIN files are hard links to the stand-in disc's, beside its own cue sheet;
    /// the named file is a copy instead, with the byte at offset changed.
    /// </summary>
    private string Sheet(string cue, string changed = null, int offset = 0)
    {
        var d = NewFolder();
        foreach (var f in Directory.GetFiles(disc.Folder, "*.bin")) Assert.Equal(0, link(f, Path.Combine(d, Path.GetFileName(f))));
        if (changed != null)
        {
            var bytes = File.ReadAllBytes(Path.Combine(disc.Folder, changed));
            bytes[offset] ^= 1;
            File.Delete(Path.Combine(d, changed));
            File.WriteAllBytes(Path.Combine(d, changed), bytes);
        }

        File.WriteAllText(Path.Combine(d, "Disc.cue"), cue);
        return Path.Combine(d, "Disc.cue");
    }

    /// <summary>
    /// Whether NN_cdda.bin in the output folder o is track NN+1 from its INDEX 01, after the
    /// two-second pregap of its split file.
    /// </summary>
    private bool IsAudioTrack(string o, int n) => File.ReadAllBytes(Path.Combine(o, $"{n:00}_cdda.bin")).AsSpan().SequenceEqual(File.ReadAllBytes(Track(n + 1)).AsSpan(352800));

    /// <summary>
    /// Converts input into a new folder, expecting success, and checks the result against the
    /// stand-in disc: the image is the blank head, the user data of track 2's first 9,999 sectors
    /// and the blank tail; each NN_cdda.bin is its audio track; and no temporary folder is left
    /// beside the output.
    /// </summary>
    private string Converted(string input)
    {
        var root = NewFolder();
        // Success means exit code 0 and nothing at all on standard error.
        Assert.Equal((0, ""), Run(input, root));
        var o = Assert.Single(Directory.GetDirectories(root));
        // Expects 21 files: one .iso, one .cue and the 19 audio files 02 to 20, with no temporary
        // folder beside the output.
        Assert.Equal(21, Directory.GetFiles(o).Length);
        Assert.Single(Directory.GetFiles(o, "*.cue"));
        var track2 = File.ReadAllBytes(Track(2));
        // 32,768 + 9,999 × 2,048 + 16,384 = 20,527,104 bytes; sector 150 of track 2's file is its
        // INDEX 01, and user data starts after the 12-byte sync and 4-byte header.
        var image = new byte[StandIn.Head + StandIn.Data * 2048 + StandIn.Tail];
        for (var s = 0; s < StandIn.Data; s++) Array.Copy(track2, (150 + s) * 2352 + 16, image, StandIn.Head + s * 2048, 2048);
        Assert.True(image.AsSpan().SequenceEqual(File.ReadAllBytes(Assert.Single(Directory.GetFiles(o, "*.iso")))));
        for (var n = 2; n <= 20; n++) Assert.True(IsAudioTrack(o, n), "track " + n);

        return root;
    }

    [Fact]
    public void ConvertsTheRawImage() => Converted(Path.Combine(disc.Folder, "Disc.bin"));

    [Fact]
    public void ConvertsSplitTracksThroughTheirCue() => Converted(Cue);

    [Fact]
    public void WithoutArgumentsOpensTheFileDialogAndCancelExitsWithTwo()
    {
        using var p = Start();
        // The brackets make "|" a literal character rather than regex alternation; --sync waits
        // until the window appears, and the first window id is used.
        var window = Xdotool("search", "--sync", "--name", "[|] Select ").Split('\n')[0];
        Xdotool("windowfocus", "--sync", window, "key", "Escape");
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(2, p.ExitCode);
    }

    [Fact]
    public void RefusesToOverwriteAnEarlierOutput()
    {
        var root = Converted(Cue);
        var (code, error) = Run(Cue, root);
        Assert.Equal(1, code);
        Assert.Contains("Output already exists", error);
        var o = Assert.Single(Directory.GetDirectories(root));
        // Output 02 still matches track 3, so the refused second run left the earlier output
        // unchanged.
        Assert.True(IsAudioTrack(o, 2));
    }

    [Fact]
    public void RefusesATrackBinInsteadOfTheCue()
    {
        var root = NewFolder();
        var (code, error) = Run(Track(2), root);
        Assert.Equal(1, code);
        Assert.Contains("For split tracks select the .cue", error);
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Theory]
    [InlineData("Disc (Track 05).bin", 352800 + 1000, "Audio verification failed")]
    [InlineData("Disc (Track 02).bin", 352800 + 16 + 100, "Track 02 does not match")]
    public void RefusesAChangedByteAndLeavesNothing(string file, int offset, string message)
    {
        var root = NewFolder();
        var (code, error) = Run(Sheet(File.ReadAllText(Cue), file, offset), root);
        Assert.Equal(1, code);
        Assert.Contains(message, error);
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Theory]
    [InlineData("BINARY", "WAVE", "Only BINARY files are supported")]
    [InlineData("Track 22\\)", "Track 23)", "Missing track file: Disc (Track 23).bin")]
    [InlineData("FILE \"Disc \\(Track 22[^F]*", "", "requires a 22-track CUE")]
    [InlineData("TRACK 03", "TRACK 04", "Expected tracks 01-22 in order")]
    [InlineData("TRACK 02 MODE1/2352", "TRACK 02 AUDIO", "Unexpected track mode for track 2")]
    [InlineData("(INDEX 00 00:00:00)(\\s+)(INDEX 01 00:02:00)", "$3$2$1", "Invalid INDEX 00")]
    [InlineData("INDEX 01 00:02:00", "INDEX 01 00:60:00", "Invalid CUE time on track 2")]
    [InlineData("(TRACK 02[^F]*INDEX 01) 00:02:00", "$1 01:00:00", "Track 2 is too short")]
    public void RefusesSheetsOutsideTheLayout(string pattern, string replacement, string message)
    {
        var (code, error) = Run(Sheet(Regex.Replace(File.ReadAllText(Cue), pattern, replacement)), NewFolder());
        Assert.Equal(1, code);
        Assert.Contains(message, error);
    }

    [Fact]
    public void ConvertsTheRawImageAsOneFileOfAllTracks()
    {
        // Seventy-five frames per second: Start[2] = 3665 gives 00:48:65, and its INDEX 00 at 3515
        // gives 00:46:65.
        static string Msf(int sector) => $"{sector / 4500:00}:{sector / 75 % 60:00}:{sector % 75:00}";
        var cue = new StringBuilder("FILE \"Disc.bin\" BINARY\r\n  TRACK 01 AUDIO\r\n    INDEX 01 00:00:00\r\n");
        for (var t = 2; t <= 22; t++)
        {
            cue.Append($"  TRACK {t:00} {(t == 2 || t == 22 ? "MODE1/2352" : "AUDIO")}\r\n    INDEX 00 {Msf(StandIn.Start[t] - 150)}\r\n    INDEX 01 {Msf(StandIn.Start[t])}\r\n");
        }

        // Sheet hard-links Disc.bin into the new folder along with the split tracks, so this sheet
        // can point into that one file.
        Converted(Sheet(cue.ToString()));
    }

    [Fact]
    public void ConvertsTrack2GivenAsAnIsoOfItsUserData()
    {
        // Replaces track 2's raw block, with its two indexes, by a MODE1/2048 file whose INDEX 01
        // is at its start.
        var cue = Sheet(Regex.Replace(File.ReadAllText(Cue), "\"Disc \\(Track 02\\).bin\" BINARY\\s+TRACK 02 MODE1/2352\\s+INDEX 00 00:00:00\\s+INDEX 01 00:02:00", "\"Track 02.iso\" BINARY\r\n  TRACK 02 MODE1/2048\r\n    INDEX 01 00:00:00"));
        var track2 = File.ReadAllBytes(Track(2));
        using (var iso = File.Create(Path.Combine(Path.GetDirectoryName(cue), "Track 02.iso")))
        {
            // Writes the user data of all 10,000 sectors from INDEX 01 on, although Converted
            // checks only the first 9,999.
            for (var s = 150; s < track2.Length / 2352; s++) iso.Write(track2, s * 2352 + 16, 2048);
        }

        Converted(cue);
    }
}
